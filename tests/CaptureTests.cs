/*
 * Runs the example game through Start and checks three behaviours. A screenshot asked for on the
 * command line is saved without the mod's drawing, while frame.png still has it. Debug levels,
 * read from the options file, decide which diagnostic pictures and log lines appear. A drawing
 * failure leaves one log line and a frame with every effect off. The debug test keeps the game
 * process running and rewrites its options file mid-run, so it relies on the game picking up
 * changed options while it runs.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

// Save screenshots, debugging and a failure.
public class CaptureTests {
  [Fact]
  public void SaveScreenshotShowsThePlainScene() {
    // The extra arguments follow the usual first argument 1; shot.png lands in the run's own
    // folder beside frame.png.
    Start start = Start.Run(Scenes.Example(), "{}", "1 --save-screenshot shot.png");
    Picture frame = start.Frame;
    // At (100,150) the wall covers the player, so anything but wall colour in the frame means the
    // keyhole was drawn there.
    Assert.False(Picture.Near(frame[100, 150], Scenes.Wall));
    Assert.True(OptionTests.HostileDrawn(frame));
    Picture shot = new Picture(Path.Combine(start.Folder, "shot.png"));
    Assert.True(Picture.Near(shot[100, 150], Scenes.Wall));
    Assert.False(OptionTests.HostileDrawn(shot));
  }

  [Fact]
  public void DebugLevelsLogMeasureAndSavePictures() {
    JsonObject scene = Scenes.Example();
    JsonArray layers = scene["layers"].AsArray();
    layers.Add(new JsonObject { ["id"] = "glow", ["bounds"] = new JsonArray(10, 10, 8, 8), ["shader"] = "Glow" });
    // A marker in the hole, which is not scenery, is kept.
    layers.Add(new JsonObject { ["id"] = "marker", ["bounds"] = new JsonArray(45, 70, 6, 6) });
    Start start = new Start(scene, "{\"KeyholeDebug\": 1}");
    Process run = start.Begin("33 --trace");
    // Blocks until the game prints a line containing "ready", so the wait below starts once the
    // mod is loaded.
    while (!run.StandardOutput.ReadLine().Contains("ready")) { }
    string dumps = Path.Combine(start.Folder, "UnderRailWorks", "drawdumps");
    // Level 1 saves no keyhole pictures, even after 30 s; level 2 does, once.
    Thread.Sleep(31000);
    Assert.Empty(Directory.GetFiles(dumps, "WallVision-keyhole-*"));
    // Level 2 is written while the process still runs; ReadToEnd then waits for its output to
    // close, so the files counted below come from the new level.
    File.WriteAllText(Path.Combine(start.Folder, "WallVision.json"), "{\"KeyholeDebug\": 2}");
    run.StandardOutput.ReadToEnd();
    start.End(run);
    Assert.Equal(4, Directory.GetFiles(dumps, "WallVision-keyhole-*").Length);
    Assert.True(File.Exists(Path.Combine(dumps, "WallVision-fillmask-mask.png")));
    Assert.True(File.Exists(Path.Combine(dumps, "WallVision-fillmask-world.png")));
    string log = start.Log;
    Assert.Single(log.Split('\n'), line => line.Contains("fillmask: area"));
    Assert.Contains("keyhole layer", log);
    // The "Glow" layer added above is what produces this shader-pass line with its count of one.
    Assert.Contains("shader pass: \"Glow\" x1", log);
    Assert.Contains(" CUT (standing scenery, after the target)", log);
    Assert.Contains(" kept (kind 3, after the target)", log);
  }

  [Fact]
  public void FailureIsLoggedOnceAndTurnsEverythingOff() {
    // Drawing the hostile's outline fails: its body has nothing to draw.
    JsonObject scene = Scenes.Example();
    // Index 4 is the hostile's layer, the same one KeyholeTests moves.
    scene["layers"][4]["drawable"] = false;
    Start start = Start.Run(scene, "{\"ShowCoveredHostile\": \"Outline\"}");
    Assert.Single(start.Log.Split('\n'), line => line.Contains("drawing failed, turned off until the game restarts"));
    Picture frame = start.Frame;
    // Plain wall at the player and plain crate over Mira's feet show that the keyhole and the
    // other character's effect are off too, not just the failing outline.
    Assert.True(Picture.Near(frame[100, 150], Scenes.Wall));
    Assert.True(Picture.Near(frame[500, 195], Scenes.Crate));
  }
}
