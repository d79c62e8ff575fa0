/*
 * A stand-in for the game and its mod API (namespace UnderRailWorks), which can't be had here:
 * the world's views, layers, owners, routes and pictures as the mod sees them, the outline
 * shader, the outlines, the interface and the world-draw hooks, with only what the mod calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace UnderRailWorks {
  public struct WorldView {
    internal readonly View Of;
    internal WorldView(View of) { Of = of; }

    public object Key { get { return Of; } }
    public float Zoom { get { return Of.Zoom; } }
    public RasterizerState Clip { get { return Of.Clip; } }
    public Dictionary<string, List<Layer>> ShaderLayers { get { return Of.ShaderLayers; } }

    public void BeginWorldBatch(DrawContext context, SpriteSortMode sort, BlendState blend, SamplerState sampler,
        DepthStencilState depth, RasterizerState rasterizer) {
      context.Batch.Begin(sort, blend, sampler, depth, rasterizer, null);
    }

    public void BeginLikeWorld(DrawContext context, Effect effect, DepthStencilState depth) {
      context.Batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, depth,
        Of.Clip ?? RasterizerState.CullNone, effect);
    }
  }

  public struct DrawContext {
    internal readonly Painter Of;
    internal DrawContext(Painter of) { Of = of; }

    public bool IsNull { get { return Of == null; } }
    public GraphicsDevice Device { get { return Of.Device; } }
    public GameBatch Batch { get { return new GameBatch(Of); } }
    public void EndBatch() { Batch.End(); }

    // The game's own batch again, clipped when a clip is given.
    public void ResumeBatch(RasterizerState clip) {
      Batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None,
        clip ?? RasterizerState.CullNone, null);
    }
  }

  public struct GameBatch {
    readonly Painter of;
    internal GameBatch(Painter of) { this.of = of; }

    // Begun with the world transform, less where an interface place says the bound picture sits.
    public void Begin(SpriteSortMode sort, BlendState blend, SamplerState sampler, DepthStencilState depth,
        RasterizerState rasterizer, Effect effect) {
      InterfacePlace place = new InterfacePlace();
      WorldDraw.InterfaceOffset.Fire(place);
      Matrix world = of.View.Transform(place.From);
      SpriteEffect sprite = effect as SpriteEffect;
      if (sprite != null) sprite.TransformMatrix = world;
      of.Effect = effect;
      of.Batch.Begin(sort, blend, sampler, depth, rasterizer, effect, world);
    }

    public void End() {
      of.Effect = null;
      of.Batch.End();
    }
  }

  public struct Layer {
    internal readonly Sprite Of;
    internal Layer(Sprite of) { Of = of; }

    public bool IsNull { get { return Of == null; } }
    public LayerSet Owner { get { return new LayerSet(Of.Owner); } }
    public MapObject Entity { get { return Owner.Entity; } }
    public Rectangle Bounds { get { return Of.Bounds; } }
    public bool Drawable { get { return Of.Drawable; } }
    public bool IsFlat { get { return Of.Flat; } }
    public string Id { get { return Of.Id; } }
    public string ShaderName { get { return Of.Shader; } }
    public string SpriteKind { get { return Of.Kind; } }
    public Color? Tint { get { return Of.Tint; } }
    public void SetTint(Color? tint) { Of.Tint = tint; }
    public bool IsPlainSprite { get { return Of.Shader == null; } }

    // Its sprite in the begun batch.
    public void Draw(DrawContext context, Color colour) {
      context.Of.Batch.Draw(Of.Texture, Of.Bounds, colour);
    }

    // As the game draws it: with its tint, or through the outline shader when the batch was begun with it.
    public void DrawAsGame(DrawContext context, WorldView view) {
      if (context.Of.Effect == null || context.Of.Effect != OutlineShader.Effect) {
        Draw(context, Of.Tint ?? Color.White);
        return;
      }
      Rectangle around = Of.Bounds;
      around.Inflate(1, 1);
      context.Of.Batch.Draw(Of.Ring(context.Device), around, OutlineShader.Colour);
    }

    public object ShaderParameter(string name) {
      Character character = Entity.Character;
      if (name != "OutlineColor" || character == null || character.Outline == null) return null;
      return character.Outline.Value;
    }

    // How many step x step world cells both sprites are solid in.
    public int SolidOverlap(Layer other, int step) {
      Rectangle both = Rectangle.Intersect(Of.Bounds, other.Of.Bounds);
      int cells = 0;
      for (int y = both.Top; y < both.Bottom; y += step)
        for (int x = both.Left; x < both.Right; x += step)
          if (Of.Solid(x, y) && other.Of.Solid(x, y)) cells++;
      return cells;
    }
  }

  public struct LayerSet : IEquatable<LayerSet> {
    internal readonly Owner Of;
    internal LayerSet(Owner of) { Of = of; }

    public bool IsNull { get { return Of == null; } }
    public MapObject Entity { get { return new MapObject(Of == null ? null : Of.Entity); } }
    public object Key { get { return Of; } }

    public static bool operator ==(LayerSet a, LayerSet b) { return a.Of == b.Of; }
    public static bool operator !=(LayerSet a, LayerSet b) { return a.Of != b.Of; }
    public bool Equals(LayerSet other) { return Of == other.Of; }
    public override bool Equals(object obj) { return obj is LayerSet && Equals((LayerSet)obj); }
    public override int GetHashCode() { return Of == null ? 0 : Of.GetHashCode(); }
  }

  public struct MapObject {
    internal readonly Entity Of;
    internal MapObject(Entity of) { Of = of; }

    public bool IsNull { get { return Of == null; } }
    public object Key { get { return Of; } }
    public Vector3 MapPosition { get { return Of.Map; } }
    public Character Character { get { return Of == null ? null : Of.Character; } }
  }

  public sealed class Character {
    public float Opacity { get; internal set; }
    public bool IsPlayer { get; internal set; }
    public bool IsHostile { get; internal set; }
    internal string Name;
    internal Color? Outline;
    internal bool OutlineShown;
  }

  // The tile whose extra layers a route is for.
  public struct MapTile {
    internal readonly Sprite Of;
    internal MapTile(Sprite of) { Of = of; }
  }

  // How the game is to draw a layer, or a tile's extras: into the current picture unless hidden,
  // and into each picture asked for.
  public sealed class LayerRoute {
    readonly WorksGame game;
    internal bool Hidden;
    internal readonly List<KeyValuePair<PassPicture, BlendState>> Also = new List<KeyValuePair<PassPicture, BlendState>>();
    internal LayerRoute(WorksGame game, Layer layer, MapTile tile) { this.game = game; Layer = layer; Tile = tile; }

    public Layer Layer { get; private set; }
    public MapTile Tile { get; private set; }
    public void Hide() { Hidden = true; }
    public void AlsoInto(PassPicture picture, BlendState blend = null) {
      Also.Add(new KeyValuePair<PassPicture, BlendState>(picture, blend ?? BlendState.AlphaBlend));
    }
    public PassPicture SplitHere() { return game.Split(); }
  }

  public sealed class PassPicture {
    public RenderTarget2D Target { get; internal set; }
    public PassPicture Below { get; internal set; }
  }

  // Where on screen the picture being drawn into sits; a mod tells it to the game at every batch begin.
  public sealed class InterfacePlace {
    public Vector2 From;
  }

  public sealed class WorldEvent {
    public WorldView View { get; internal set; }
    public DrawContext Context { get; internal set; }
    public Layer Layer { get; internal set; }
    public bool ShaderPass { get; internal set; }
  }

  // The game's shaders for layers; only the outline shader is here.
  public struct LayerShader {
    readonly bool outline;
    LayerShader(bool outline) { this.outline = outline; }

    public bool IsNull { get { return !outline; } }
    public static LayerShader Find(string name) { return new LayerShader(name == "Outline"); }

    public Effect Effect(DrawContext context, WorldView view) {
      if (!outline) return null;
      if (OutlineShader.Effect == null || OutlineShader.Effect.GraphicsDevice != context.Device)
        OutlineShader.Effect = new SpriteEffect(context.Device);
      return OutlineShader.Effect;
    }

    public void SetParameters(Effect effect, Layer layer, WorldView view) {
      if (outline) OutlineShader.Colour = (Color)(layer.ShaderParameter("OutlineColor") ?? Color.White);
    }
  }

  static class OutlineShader {
    internal static SpriteEffect Effect;
    internal static Color Colour = Color.White;
  }

  public static class Outlines {
    static readonly List<KeyValuePair<WorksMod, Func<bool>>> requests = new List<KeyValuePair<WorksMod, Func<bool>>>();
    static readonly List<KeyValuePair<WorksMod, Func<bool>>> picks = new List<KeyValuePair<WorksMod, Func<bool>>>();

    public static void Request(WorksMod mod, Func<bool> when) { requests.Add(new KeyValuePair<WorksMod, Func<bool>>(mod, when)); }
    public static void PickThrough(WorksMod mod, Func<bool> when) { picks.Add(new KeyValuePair<WorksMod, Func<bool>>(mod, when)); }

    // The game's Character Outlines option is Never.
    public static bool GameOff { get { return WorksGame.Current.Scene.OutlinesNever; } }

    public static bool Has(LayerSet owner) {
      Character character = owner.Entity.Character;
      return character != null && character.Outline != null && Any(requests) && !GameOff;
    }

    // Each outlined character in the view: its layer with id "body", else its first, and whether its outline shows.
    public static IEnumerable<KeyValuePair<Layer, bool>> All(WorldView view) {
      foreach (Owner owner in view.Of.Scene.Owners) {
        if (owner.Layers.Count == 0 || !Has(new LayerSet(owner))) continue;
        Sprite body = owner.Layers.Find(s => s.Id == "body") ?? owner.Layers[0];
        yield return new KeyValuePair<Layer, bool>(new Layer(body), owner.Entity.Character.OutlineShown);
      }
    }

    internal static bool PicksThrough { get { return Any(picks); } }

    static bool Any(List<KeyValuePair<WorksMod, Func<bool>>> predicates) {
      foreach (KeyValuePair<WorksMod, Func<bool>> p in predicates) if (p.Value()) return true;
      return false;
    }

    internal static void Remove(WorksMod mod) {
      requests.RemoveAll(p => p.Key == mod);
      picks.RemoveAll(p => p.Key == mod);
    }
  }

  public static class Interface {
    public const float PixelsPerUnit = 2f;
    internal static bool Capturing;

    public static bool CapturingSaveScreenshot(GraphicsDevice device) { return Capturing; }

    // World units to screen pixels, for the view being drawn.
    public static Rectangle ToPixels(Rectangle world) { return WorksGame.Current.View.ToPixels(world); }
  }

  public static class WorldDraw {
    public static readonly Hook<WorldEvent> LayerStarting = new Hook<WorldEvent>();
    public static readonly Hook<LayerRoute> RouteLayer = new Hook<LayerRoute>();
    public static readonly Hook<LayerRoute> RouteTileExtras = new Hook<LayerRoute>();
    public static readonly Hook<WorldEvent> WorldDone = new Hook<WorldEvent>();
    public static readonly Hook<WorldEvent> ShaderPassStarting = new Hook<WorldEvent>();
    public static readonly Hook<WorldEvent> ShaderPassDone = new Hook<WorldEvent>();
    public static readonly Hook<InterfacePlace> InterfaceOffset = new Hook<InterfacePlace>();

    // The game's works.drawtrace switch.
    public static bool Tracing { get; set; }

    public static void Trace(WorksMod mod, string line) { ModLog.Write(mod.Name, line); }

    // Saves the part (all when null) as PNG under UnderRailWorks/drawdumps; null, and why in the log, on failure.
    public static string SavePicture(WorksMod mod, Texture2D texture, string name, Rectangle? part) {
      try {
        Rectangle area = part ?? texture.Bounds;
        Color[] pixels = new Color[area.Width * area.Height];
        texture.GetData(0, area, pixels, 0, pixels.Length);
        string folder = Path.Combine("UnderRailWorks", "drawdumps");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, mod.Name + "-" + name + ".png");
        using (Texture2D copy = new Texture2D(texture.GraphicsDevice, area.Width, area.Height))
        using (Stream file = File.Create(path)) {
          copy.SetData(pixels);
          copy.SaveAsPng(file, area.Width, area.Height);
        }
        return path;
      } catch (Exception ex) {
        ModLog.Write(mod.Name, "saving picture " + name + " failed: " + ex.Message);
        return null;
      }
    }
  }
}
