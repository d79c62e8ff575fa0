/*
 * Checks that each way of turning off the covered-character drawing leaves the pillar plain,
 * through options or through scene settings. It also checks what hovering reports behind the wall
 * under SelectBehindScenery, that out-of-range numbers act as their nearest bound, and that a
 * rewritten options file changes a running game. HostileDrawn scans column 324 from y 122 to 181
 * over the pillar; CaptureTests uses it as well.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

// Off, selecting behind scenery, and the options.
public class OptionTests {
  // Whether anything is drawn over the pillar where it covers the hostile.
  internal static bool HostileDrawn(Picture frame) {
    for (int y = 122; y < 182; y++) if (!Picture.Near(frame[324, y], Scenes.Pillar)) return true;
    return false;
  }

  [Theory]
  [InlineData("{}", "", true)]
  [InlineData("{\"ShowCoveredHostile\": \"Off\"}", "", false)]
  [InlineData("{\"ShowCovered\": false}", "", false)]
  [InlineData("{}", "nearly invisible", false)]
  [InlineData("{}", "outlines never", false)]
  public void OffDrawsNothing(string options, string scene, bool drawn) {
    JsonObject example = Scenes.Example();
    // Default options here, so only the scene's settings (near-zero opacity, or outlines never
    // shown) can stop the drawing.
    if (scene == "nearly invisible") example["characters"]["Rat"]["opacity"] = 0.01;
    if (scene == "outlines never") example["outlinesNever"] = true;
    Assert.Equal(drawn, HostileDrawn(Start.Run(example, options).Frame));
  }

  [Fact]
  public void HoverFindsThePlayerBehindTheWallWhileSelectBehindSceneryIsOn() {
    Assert.Contains("hover: Ray, outlined", Start.Run(Scenes.Example(), "{}").Output);
    Assert.Contains("hover: nothing", Start.Run(Scenes.Example(), "{\"SelectBehindScenery\": false}").Output);
    // With the effects off, outlines are still asked for while it is on, and not while it is off.
    Assert.Contains("hover: Ray, outlined", Start.Run(Scenes.Example(), "{\"ShowCovered\": false}").Output);
    JsonObject scene = Scenes.Example();
    scene["hover"] = new JsonArray(100, 195);
    // With both options off and the hover moved to (100,195), Ray is still reported, but not
    // outlined.
    Assert.Contains("hover: Ray, not outlined", Start.Run(scene, "{\"ShowCovered\": false, \"SelectBehindScenery\": false}").Output);
  }

  // Out of range, a number reads as the nearest end of its range.
  [Theory]
  [InlineData("KeyholeTransparency", 130, 100)]
  [InlineData("KeyholeSize", 10, 25)]
  [InlineData("KeyholeSize", 400, 300)]
  public void NumbersAreClamped(string option, int stored, int reads) {
    // Both character effects are off, so only the keyhole number under test differs between the
    // two runs.
    string effects = "{\"ShowCoveredHostile\": \"Off\", \"ShowCoveredOther\": \"Off\", \"" + option + "\": ";
    Picture clamped = Start.Run(Scenes.Example(), effects + stored + "}").Frame;
    Picture end = Start.Run(Scenes.Example(), effects + reads + "}").Frame;
    // Compares rows 110 and 160 from x 0 to 199, allowing 2 per channel rather than Near's default
    // 6.
    foreach (int y in new[] { 110, 160 })
      for (int x = 0; x < 200; x++) Assert.True(Picture.Near(clamped[x, y], end[x, y], 2), x + "," + y);
  }

  [Fact]
  public void ChangedOptionTakesEffectWhileTheGameRuns() {
    Start start = new Start(Scenes.Example(), "{}");
    Process run = start.Begin("2");
    while (!run.StandardOutput.ReadLine().Contains("ready")) { }
    // Half a second of running under the first options before the file is replaced.
    Thread.Sleep(500);
    File.WriteAllText(Path.Combine(start.Folder, "WallVision.json"), "{\"ShowCoveredHostile\": \"Off\"}");
    // Waits for the game's output to close, so the frame read below was drawn under the new
    // options.
    run.StandardOutput.ReadToEnd();
    start.End(run);
    Assert.False(HostileDrawn(start.Frame));
  }
}
