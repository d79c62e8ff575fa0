using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

// The game run here, frame by frame, for what a run of the start can't show: the scene changing
// while it runs, the bands' drift, the frame after a save screenshot, and the pictures the mod
// holds.
[Collection("in the game")]
public class InGameTests {
  // How much bluer than the wall the player's covered middle is: 108 with the hole fully open.
  static int Seen(Picture frame) { return frame[100, 150].B - frame[100, 150].R; }

  [Fact]
  public void HoleFadesInAndOutAgainWithinAFewFrames() {
    using (InGame game = new InGame(Scenes.Example(), null)) {
      game.Game.Tick();
      Assert.InRange(Seen(game.Frame()), 0, 70);
      game.Run(1.5);
      Assert.InRange(Seen(game.Frame()), 95, 120);
      // The wall moves off the player but stays in the hole: cut still, fading, for a moment only.
      game.Game.Scene.Layers.Find(s => s.Id == "wall").Bounds.X = -31;
      game.Game.Tick();
      Assert.InRange((int)game.Frame()[70, 160].R, 80, 120);
      game.Run(0.5);
      Assert.True(Picture.Near(game.Frame()[70, 160], Scenes.Wall));
    }
  }

  [Fact]
  public void SaveScreenshotIsPlainAndKeepsWhatWasFoundCovered() {
    using (InGame game = new InGame(Scenes.Example(), null)) {
      game.Run(1);
      game.Game.SaveScreenshot("shot.png");
      Assert.True(Picture.Near(new Picture("shot.png")[100, 150], Scenes.Wall));
      game.Game.Tick();
      Assert.InRange(Seen(game.Frame()), 95, 120);
    }
  }

  [Fact]
  public void LineBandsDriftDownward() {
    using (InGame game = new InGame(Scenes.Example(), "{\"ShowCoveredHostile\": \"Lines\", \"ShowCoveredTransparency\": 0}")) {
      game.Run(0.2);
      game.Frame();
      game.Game.Tick();
      Stopwatch since = Stopwatch.StartNew();
      int before = EffectTests.Phase(EffectTests.RedRows(game.Frame()));
      // Six pixels a second: a quarter of a second later they are a pixel or two lower.
      while (since.Elapsed.TotalSeconds < 0.25) game.Game.Tick();
      Assert.InRange((EffectTests.Phase(EffectTests.RedRows(game.Frame())) - before + 6) % 6, 1, 2);
    }
  }

  [Fact]
  public void PicturesAreLetGoWhileOffAndOnUnload() {
    using (InGame game = new InGame(Scenes.Example(), "{}")) {
      game.Run(0.5);
      Assert.NotEmpty(Held(game.Mod, typeof(RenderTarget2D)));
      File.WriteAllText("WallVision.json", "{\"ShowCovered\": false}");
      game.Run(0.1);
      Assert.Empty(Held(game.Mod, typeof(RenderTarget2D)));
      game.Game.Dispose();
      Assert.Empty(Held(game.Mod, typeof(Texture)));
    }
  }

  // The pictures of a kind in the mod's static fields.
  static List<object> Held(Assembly mod, Type kind) {
    List<object> held = new List<object>();
    foreach (Type type in mod.GetTypes())
      foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
        if (kind.IsAssignableFrom(field.FieldType) && field.GetValue(null) != null) held.Add(field.GetValue(null));
    return held;
  }
}
