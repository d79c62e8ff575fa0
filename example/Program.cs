/*
 * The start: plays the game's part. It makes the stand-in game's window with the mod's assembly
 * and a scene, runs it, and saves the last frame.
 * Arguments: SCENE.json OUT.png [SECONDS] [--save-screenshot FILE.png] [--trace]
 */
using System;
using System.Diagnostics;
using System.Globalization;
using UnderRailWorks;

static class Program {
  static int Main(string[] args) {
    if (args.Length < 2) {
      Console.Error.WriteLine("usage: SCENE.json OUT.png [SECONDS] [--save-screenshot FILE.png] [--trace]");
      return 2;
    }
    double seconds = 1;
    string screenshot = null;
    for (int i = 2; i < args.Length; i++) {
      if (args[i] == "--trace") WorldDraw.Tracing = true;
      else if (args[i] == "--save-screenshot") screenshot = args[++i];
      else seconds = double.Parse(args[i], CultureInfo.InvariantCulture);
    }
    using (WorksGame game = new WorksGame(args[0], typeof(WallVisionMod).Assembly)) {
      game.RunOneFrame();
      Stopwatch clock = Stopwatch.StartNew();
      while (clock.Elapsed.TotalSeconds < seconds) game.Tick();
      game.SaveFrame(args[1]);
      if (screenshot != null) game.SaveScreenshot(screenshot);
      if (game.HasHover) Console.WriteLine("hover: " + game.HoverPick());
    }
    return 0;
  }
}
