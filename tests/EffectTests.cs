using System.Collections.Generic;
using System.Text.Json.Nodes;
using Microsoft.Xna.Framework;
using Xunit;

// The covered part drawn in the outline colour, and the rules it rests on. The
// hostile's middle is covered by the pillar, Mira's feet by the crate.
public class EffectTests {
  static readonly Color Red = new Color(0xff, 0x30, 0x30), Yellow = new Color(0xff, 0xd0, 0x40);

  static Picture Run(JsonObject scene, string effect, string more = "") {
    return Start.Run(scene, "{\"ShowCoveredHostile\": \"" + effect + "\", \"ShowCoveredOther\": \"" + effect
      + "\", \"ShowCoveredTransparency\": 0" + more + "}").Frame;
  }

  // The rows of a column of the hostile's covered part that are drawn in its outline colour.
  internal static List<int> RedRows(Picture frame) {
    List<int> rows = new List<int>();
    for (int y = 122; y < 182; y++) {
      if (Picture.Near(frame[324, y], Red)) rows.Add(y);
      else Assert.True(Picture.Near(frame[324, y], Scenes.Pillar));
    }
    return rows;
  }

  [Fact]
  public void FillDrawsOnlyTheCoveredPart() {
    Picture frame = Run(Scenes.Example(), "Fill");
    Assert.True(Picture.Near(frame[324, 150], Red));
    Assert.True(Picture.Near(frame[500, 195], Yellow));
    // The uncovered part and a character in the open are as the game drew them.
    Assert.True(Picture.Near(frame[304, 150], new Color(0xc0, 0x80, 0x40)));
    Assert.True(Picture.Near(frame[576, 290], new Color(0x30, 0xa0, 0x30)));
    Assert.True(Picture.Near(Run(Scenes.Example(), "Fill", ", \"ShowCoveredTransparency\": 100")[324, 150], Scenes.Pillar));
  }

  [Fact]
  public void LinesAreBands() {
    List<int> now = RedRows(Run(Scenes.Example(), "Lines"));
    // A band two pixels high every six.
    Assert.InRange(now.Count, 18, 22);
  }

  // Where the bands start, in the six pixels of their step.
  internal static int Phase(List<int> rows) {
    foreach (int y in rows) if (rows.Contains(y + 1)) return y % 6;
    return -1;
  }

  [Fact]
  public void DitherIsAFixedGridOfDots() {
    Picture frame = Run(Scenes.Example(), "Dither");
    Assert.True(Picture.Near(frame[320, 128], Red));
    Assert.True(Picture.Near(frame[324, 132], Red));
    Assert.True(Picture.Near(frame[322, 128], Scenes.Pillar));
    Assert.True(Picture.Near(frame[320, 132], Scenes.Pillar));
  }

  [Fact]
  public void OutlineIsTheRingUnderSceneryWhereTheGameShowsIt() {
    JsonObject scene = Scenes.Example();
    // A post only touching Mira's side still covers her ring.
    scene["layers"].AsArray().Add(new JsonObject { ["id"] = "post", ["bounds"] = new JsonArray(260, 70, 6, 20), ["color"] = "#909090" });
    Picture frame = Run(scene, "Outline");
    Assert.True(Picture.Near(frame[324, 119], Red));
    Assert.True(Picture.Near(frame[324, 150], Scenes.Pillar));
    Assert.True(Picture.Near(frame[521, 150], Yellow));
    scene["characters"]["Rat"]["outlineShown"] = false;
    Assert.True(Picture.Near(Run(scene, "Outline")[324, 119], Scenes.Pillar));
  }

  [Fact]
  public void ViewDrawnIntoPartOfTheScreenKeepsTheEffectInside() {
    JsonObject scene = Scenes.Example();
    scene["area"] = new JsonArray(10, 10, 320, 380);
    Picture frame = Run(scene, "Fill");
    Assert.True(Picture.Near(frame[326, 160], Red));
    Assert.True(Picture.Near(frame[338, 160], Color.Black));
  }

  // Only scenery drawn after all of a character's layers covers it: not a floor, not another character.
  [Theory]
  [InlineData("crate", true)]
  [InlineData("flat", false)]
  [InlineData("character's", false)]
  [InlineData("before her last layer", false)]
  public void WhatCovers(string crate, bool covers) {
    JsonObject scene = Scenes.Example();
    if (crate == "flat") Scenes.Layer(scene, "crate")["flat"] = true;
    if (crate == "character's") Scenes.Layer(scene, "crate")["owner"] = "Bo";
    if (crate == "before her last layer")
      scene["layers"].AsArray().Insert(8, new JsonObject { ["owner"] = "Mira", ["id"] = "hat", ["bounds"] = new JsonArray(244, 60, 12, 8) });
    Assert.Equal(covers, Picture.Near(Run(scene, "Fill")[500, 195], Yellow));
  }
}
