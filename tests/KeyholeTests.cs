/*
 * Each test edits a copy of the example scene, runs the game once or more through Start with
 * different options, and reads pixels of the saved frame. Where exact colours would be fragile, a
 * test compares two runs or checks a range. SeesPlayer counts a pixel as showing the player when
 * its blue exceeds its red by more than 60: the wall is grey, with equal channels, and the player
 * is drawn in (0x30, 0x60, 0xc0).
 */
using System.Text.Json.Nodes;
using Microsoft.Xna.Framework;
using Xunit;

// The keyhole, and the rules it rests on.
public class KeyholeTests {
  // Bluer than the wall: the player shows through it.
  static bool SeesPlayer(Color c) { return c.B > c.R + 60; }

  [Fact]
  public void HoleShowsThePlayerBehindTheWall() {
    Picture hole = Start.Run(Scenes.Example(), "{}").Frame;
    Picture plain = Start.Run(Scenes.Example(), "{\"ShowCoveredPlayer\": \"Off\"}").Frame;
    // The second argument is the failure message, here the colour actually read.
    Assert.True(SeesPlayer(hole[100, 150]), hole[100, 150].ToString());
    Assert.True(Picture.Near(plain[100, 150], Scenes.Wall));
    // The see-through at the centre follows Keyhole transparency.
    Assert.True(Picture.Near(Start.Run(Scenes.Example(), "{\"KeyholeTransparency\": 100}").Frame[100, 150], new Color(0x30, 0x60, 0xc0)));
    // Transparency 0 leaves the plain wall, and 100 gives the player's full colour, so the option
    // spans these two ends.
    Assert.True(Picture.Near(Start.Run(Scenes.Example(), "{\"KeyholeTransparency\": 0}").Frame[100, 150], Scenes.Wall));
  }

  [Fact]
  public void HoleSizeFollowsKeyholeSize() {
    // 35 px from the middle: near the edge of a 100 % hole, well inside a 200 % one.
    Color normal = Start.Run(Scenes.Example(), "{}").Frame[100, 125];
    Color large = Start.Run(Scenes.Example(), "{\"KeyholeSize\": 200}").Frame[100, 125];
    // The 200 % hole must show at least 40 more blue over red at the same pixel than the default
    // one.
    Assert.True(large.B - large.R > normal.B - normal.R + 40, normal + " " + large);
  }

  [Fact]
  public void HoleIsErasedFromAnotherCharactersEffect() {
    JsonObject scene = Scenes.Example();
    // The hostile moves behind the wall, beside the player, before the wall is drawn.
    JsonArray layers = scene["layers"].AsArray();
    JsonObject rat = layers[4].AsObject();
    layers.Remove(rat);
    // The new bounds span x 52 to 68 and y 64 to 88, next to the player.
    rat["bounds"] = new JsonArray(52, 64, 16, 24);
    layers.Insert(3, rat);
    string fill = "\"ShowCoveredHostile\": \"Fill\", \"ShowCoveredTransparency\": 0";
    Picture both = Start.Run(scene, "{" + fill + "}").Frame;
    Picture alone = Start.Run(scene, "{" + fill + ", \"ShowCoveredPlayer\": \"Off\"}").Frame;
    Color red = new Color(0xff, 0x30, 0x30);
    Assert.True(Picture.Near(alone[110, 160], red));
    // Without the player's hole the pixel is pure red fill; with it, green above 100 shows the
    // fill was erased there.
    Assert.True(both[110, 160].G > 100, both[110, 160].ToString());
    // Towards the hole's rim the fill stays.
    Assert.True(both[134, 152].R > both[134, 152].G + 100, both[134, 152].ToString());
  }

  [Fact]
  public void FloorAndTileExtrasDrawnNearTheHoleShowInIt() {
    JsonObject scene = Scenes.Example();
    Scenes.Layer(scene, "body")["bounds"] = new JsonArray(44, 60, 12, 40);
    Scenes.Layer(scene, "floor")["bounds"] = new JsonArray(30, 85, 60, 20);
    // Moves the first extra of layer 2 into the hole too, so both the floor and that extra lie
    // under it.
    scene["layers"][2]["extras"][0]["bounds"] = new JsonArray(57, 82, 4, 8);
    Picture frame = Start.Run(scene, "{}").Frame;
    // Beside the player, under the wall: the floor, then the rug on it.
    Assert.InRange(frame[82, 175].R - frame[82, 175].B, 30, 60);
    Assert.InRange((int)frame[118, 172].R, 140, 165);
  }

  /// <summary>
  /// Every layer built here carries the same "map" value [3, 6].
  /// </summary>
  static JsonObject Rect(string owner, string id, int x, int y, int w, int h, string color) {
    return new JsonObject { ["owner"] = owner, ["id"] = id, ["bounds"] = new JsonArray(x, y, w, h),
      ["color"] = color, ["map"] = new JsonArray(3, 6) };
  }

  [Fact]
  public void SceneryInFrontOfLastPassesHoleIsCutThoughDrawnBeforeThePlayer() {
    JsonObject scene = Scenes.Example();
    Scenes.Layer(scene, "wall")["bounds"] = new JsonArray(20, 50, 70, 25);
    // Index 1 puts the fence before the player's layers in drawing order.
    scene["layers"].AsArray().Insert(1, Rect("Fence", "fence", 26, 78, 10, 20, "#c0c0c0"));
    // Red of at most 170 shows that the fence's 0xc0 grey is not drawn in full at this pixel.
    Assert.InRange((int)Start.Run(scene, "{}").Frame[70, 165].R, 100, 170);
  }

  [Fact]
  public void TwoHolesInOneFrontPicture() {
    // With "Keyhole" for other characters, Mira gets a hole of her own, so one front picture holds
    // two holes.
    Picture frame = Start.Run(Scenes.Example(), "{\"ShowCoveredOther\": \"Keyhole\"}").Frame;
    Assert.True(SeesPlayer(frame[100, 150]));
    // Mira shows through the crate.
    Assert.True(frame[500, 195].B > 110, frame[500, 195].ToString());
  }

  [Fact]
  public void PlayerWhoseLayersComeBackAfterOthersGetsOneHole() {
    JsonObject scene = Scenes.Example();
    JsonArray layers = scene["layers"].AsArray();
    // Replaces the layer at index 1 with three, so Ray's legs and body are split around the lamp's
    // layer.
    layers.RemoveAt(1);
    layers.Insert(1, Rect("Ray", "legs", 40, 80, 20, 20, "#3060c0"));
    layers.Insert(2, Rect("Lamp", "lamp", 200, 10, 8, 8, "#ffffff"));
    layers.Insert(3, Rect("Ray", "body", 40, 60, 20, 20, "#3060c0"));
    Assert.True(SeesPlayer(Start.Run(scene, "{}").Frame[100, 160]));
  }

  [Fact]
  public void PlayerOffScreenGetsNoHoleAndPartlyOffScreenHalfAHole() {
    JsonObject scene = Scenes.Example();
    // The wall spans x -130 to -60 and the body x -110 to -90, both wholly left of the screen; the
    // run must log no failure.
    Scenes.Layer(scene, "wall")["bounds"] = new JsonArray(-130, 50, 70, 45);
    Scenes.Layer(scene, "body")["bounds"] = new JsonArray(-110, 60, 20, 40);
    Assert.DoesNotContain("failed", Start.Run(scene, "{}").Log);
    Scenes.Layer(scene, "wall")["bounds"] = new JsonArray(-30, 50, 70, 45);
    // Now the body spans x -10 to 10, so half of it is on screen, and the hole must still show the
    // player at x 10.
    Scenes.Layer(scene, "body")["bounds"] = new JsonArray(-10, 60, 20, 40);
    Start partly = Start.Run(scene, "{}");
    Assert.True(SeesPlayer(partly.Frame[10, 150]));
    Assert.DoesNotContain("failed", partly.Log);
  }
}
