/*
 * Runs the stand-in game with the mod, each run in a folder of its own: the game's folder, with
 * the scene, the options file, the log and the pictures. Start runs the start as the README
 * does; InGame runs the game here, on this thread, with a fresh copy of the mod.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json.Nodes;
using Microsoft.Xna.Framework;
using StbImageSharp;
using UnderRailWorks;
using Xunit;

/// <summary>
/// Example reads scene.json from beside the test assembly on every call, so each test gets its own
/// copy to change.
/// </summary>
static class Scenes {
  // Colours of the example scene.
  public static readonly Color Wall = new Color(0x80, 0x80, 0x80), Pillar = new Color(0x90, 0x90, 0x90);
  public static readonly Color Crate = new Color(0x80, 0x60, 0x40);

  // The example scene, to be changed by a test.
  public static JsonObject Example() {
    return JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "scene.json"))).AsObject();
  }

  public static JsonObject Layer(JsonObject scene, string id) {
    // Returns the first layer whose id matches, or null when none does; the object returned
    // belongs to the scene, so writes to it change the scene.
    foreach (JsonNode layer in scene["layers"].AsArray()) if ((string)layer["id"] == id) return layer.AsObject();
    return null;
  }

  public static string Folder(JsonObject scene, string options) {
    // The GUID in "N" form gives each run its own folder, so runs never share scene, options, log
    // or pictures.
    string folder = Path.Combine(Path.GetTempPath(), "wallvision-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(folder);
    File.WriteAllText(Path.Combine(folder, "scene.json"), scene.ToJsonString());
    // A null options string writes no options file at all, unlike "{}", which writes an empty
    // object.
    if (options != null) File.WriteAllText(Path.Combine(folder, "WallVision.json"), options);
    return folder;
  }
}

sealed class Start {
  public readonly string Folder;
  public string Output;

  public Start(JsonObject scene, string options) { Folder = Scenes.Folder(scene, options); }

  public static Start Run(JsonObject scene, string options, string args = "1") {
    Start start = new Start(scene, options);
    Process run = start.Begin(args);
    // All standard output is read before End waits for exit, so the game cannot block on a full
    // output pipe.
    start.Output = run.StandardOutput.ReadToEnd();
    start.End(run);
    return start;
  }

  public Process Begin(string args) {
    ProcessStartInfo info = new ProcessStartInfo("dotnet",
      "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\" scene.json frame.png " + args);
    info.WorkingDirectory = Folder;
    info.RedirectStandardOutput = true;
    info.RedirectStandardError = true;
    return Process.Start(info);
  }

  public void End(Process run) {
    // Standard error is read to its end before waiting; a nonzero exit code fails the test with
    // that text as the message.
    string errors = run.StandardError.ReadToEnd();
    run.WaitForExit();
    Assert.True(run.ExitCode == 0, errors);
  }

  public string Log { get { return File.ReadAllText(Path.Combine(Folder, "UnderRailWorks.log")); } }
  public Picture Frame { get { return new Picture(Path.Combine(Folder, "frame.png")); } }
}

sealed class Picture {
  readonly ImageResult image;
  public Picture(string path) { image = ImageResult.FromMemory(File.ReadAllBytes(path), ColorComponents.RedGreenBlueAlpha); }

  public Color this[int x, int y] {
    get {
      // Four bytes per pixel, RGBA, row after row: in a 640-wide picture, pixel (2,1) starts at
      // (1*640+2)*4 = 2568. Alpha is dropped.
      int i = (y * image.Width + x) * 4;
      return new Color(image.Data[i], image.Data[i + 1], image.Data[i + 2]);
    }
  }

  public static bool Near(Color a, Color b, int within = 6) {
    // Each channel is compared on its own: (0x80,0x80,0x80) is near (0x86,0x7a,0x80) but not near
    // the pillar's 0x90.
    return Math.Abs(a.R - b.R) <= within && Math.Abs(a.G - b.G) <= within && Math.Abs(a.B - b.B) <= within;
  }
}

sealed class InGame : IDisposable {
  public readonly WorksGame Game;
  public readonly Assembly Mod;
  /// <summary>
  /// Field initializers run before the constructor body, so this holds the directory as it was
  /// before the change below.
  /// </summary>
  readonly string before = Environment.CurrentDirectory;

  public InGame(JsonObject scene, string options) {
    Environment.CurrentDirectory = Scenes.Folder(scene, options);
    // A new collectible load context loads a fresh copy of WallVision.dll for each InGame; paths
    // such as "frame.png" then resolve in the run's folder.
    Mod = new AssemblyLoadContext(null, true).LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "WallVision.dll"));
    Game = new WorksGame("scene.json", Mod);
    Game.RunOneFrame();
  }

  public void Run(double seconds) {
    Stopwatch clock = Stopwatch.StartNew();
    // The do-while ticks at least once, even when seconds is 0.
    do Game.Tick(); while (clock.Elapsed.TotalSeconds < seconds);
  }

  public Picture Frame() {
    Game.SaveFrame("frame.png");
    return new Picture("frame.png");
  }

  public void Dispose() {
    Game.Dispose();
    Environment.CurrentDirectory = before;
  }
}
