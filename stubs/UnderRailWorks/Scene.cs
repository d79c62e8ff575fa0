/*
 * A stand-in for the game (UnderRailWorks), which can't be had here: its map, read from a scene
 * file. Layers in draw order with their sprites, their owners and the owners' map objects and
 * characters, and the one view that shows them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace UnderRailWorks {
  sealed class Scene {
    public int Width, Height;
    public bool OutlinesNever;
    public Vector2? Hover;
    public readonly List<Sprite> Layers = new List<Sprite>();
    public readonly List<Owner> Owners = new List<Owner>();
    public View View;

    public static Scene Read(string path) {
      using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path))) {
        JsonElement root = doc.RootElement;
        Scene scene = new Scene();
        scene.Width = root.GetProperty("width").GetInt32();
        scene.Height = root.GetProperty("height").GetInt32();
        scene.OutlinesNever = Flag(root, "outlinesNever", false);
        JsonElement value;
        if (root.TryGetProperty("hover", out value)) scene.Hover = Point2(value);
        View view = scene.View = new View { Scene = scene };
        view.Zoom = root.TryGetProperty("zoom", out value) ? value.GetSingle() : 1f;
        if (root.TryGetProperty("scroll", out value)) view.Scroll = Point2(value);
        view.Area = new Rectangle(0, 0, scene.Width, scene.Height);
        if (root.TryGetProperty("area", out value)) {
          view.Area = Box(value);
          view.Clip = new RasterizerState { ScissorTestEnable = true, CullMode = CullMode.None };
        }
        Dictionary<string, Owner> owners = new Dictionary<string, Owner>();
        if (root.TryGetProperty("characters", out value))
          foreach (JsonProperty c in value.EnumerateObject()) {
            JsonElement outline;
            Character character = new Character {
              Name = c.Name, IsPlayer = Flag(c.Value, "player", false), IsHostile = Flag(c.Value, "hostile", false),
              Opacity = c.Value.TryGetProperty("opacity", out outline) ? outline.GetSingle() : 1f,
              OutlineShown = Flag(c.Value, "outlineShown", true) };
            if (c.Value.TryGetProperty("outline", out outline)) character.Outline = Colour(outline.GetString());
            Owner owner = new Owner { Name = c.Name, Entity = new Entity { Character = character } };
            owners[c.Name] = owner;
            scene.Owners.Add(owner);
          }
        foreach (JsonElement layer in root.GetProperty("layers").EnumerateArray())
          scene.Layers.Add(scene.Layer(layer, owners));
        foreach (Sprite s in scene.Layers) {
          if (s.Shader == null) continue;
          if (view.ShaderLayers == null) view.ShaderLayers = new Dictionary<string, List<Layer>>();
          if (!view.ShaderLayers.ContainsKey(s.Shader)) view.ShaderLayers[s.Shader] = new List<Layer>();
          view.ShaderLayers[s.Shader].Add(new Layer(s));
        }
        return scene;
      }
    }

    Sprite Layer(JsonElement json, Dictionary<string, Owner> owners) {
      JsonElement value;
      Sprite s = new Sprite {
        Id = Text(json, "id"), Kind = Text(json, "sprite") ?? "rect", Shader = Text(json, "shader"),
        Bounds = Box(json.GetProperty("bounds")), Flat = Flag(json, "flat", false), Drawable = Flag(json, "drawable", true) };
      s.Colour = Colour(Text(json, "color") ?? "#ffffff");
      if (json.TryGetProperty("tint", out value)) s.Tint = Colour(value.GetString());
      string name = Text(json, "owner");
      if (name != null) {
        if (!owners.TryGetValue(name, out s.Owner)) {
          s.Owner = owners[name] = new Owner { Name = name };
          Owners.Add(s.Owner);
        }
        s.Owner.Layers.Add(s);
        if (json.TryGetProperty("map", out value)) {
          if (s.Owner.Entity == null) s.Owner.Entity = new Entity();
          s.Owner.Entity.Map = new Vector3(Point2(value), 0);
        }
      }
      if (json.TryGetProperty("extras", out value))
        foreach (JsonElement extra in value.EnumerateArray()) s.Extras.Add(Layer(extra, owners));
      return s;
    }

    static bool Flag(JsonElement json, string name, bool otherwise) {
      JsonElement value;
      return json.TryGetProperty(name, out value) ? value.GetBoolean() : otherwise;
    }

    static string Text(JsonElement json, string name) {
      JsonElement value;
      return json.TryGetProperty(name, out value) ? value.GetString() : null;
    }

    static Vector2 Point2(JsonElement json) { return new Vector2(json[0].GetSingle(), json[1].GetSingle()); }

    static Rectangle Box(JsonElement json) {
      return new Rectangle(json[0].GetInt32(), json[1].GetInt32(), json[2].GetInt32(), json[3].GetInt32());
    }

    // "#rrggbb" or "#rrggbbaa", premultiplied as the game's batch draws.
    static Color Colour(string hex) {
      uint v = uint.Parse(hex.Substring(1), NumberStyles.HexNumber);
      if (hex.Length == 7) v = v << 8 | 0xff;
      return Color.FromNonPremultiplied((int)(v >> 24), (int)(v >> 16 & 0xff), (int)(v >> 8 & 0xff), (int)(v & 0xff));
    }

    // The sprites' pictures, made from their colours.
    public void MakeSprites(GraphicsDevice g) {
      foreach (Sprite s in Layers) {
        s.Make(g);
        foreach (Sprite extra in s.Extras) extra.Make(g);
      }
    }
  }

  // The game's view: what part of the world it shows, and where on screen.
  sealed class View {
    public Scene Scene;
    public float Zoom;
    public Vector2 Scroll;
    public Rectangle Area;
    public RasterizerState Clip;
    public Dictionary<string, List<Layer>> ShaderLayers;

    float Scale { get { return Zoom * Interface.PixelsPerUnit; } }

    public Matrix Transform(Vector2 from) {
      return Matrix.CreateTranslation(-Scroll.X, -Scroll.Y, 0) * Matrix.CreateScale(Scale)
        * Matrix.CreateTranslation(Area.X - from.X, Area.Y - from.Y, 0);
    }

    public Rectangle ToPixels(Rectangle world) {
      int left = (int)Math.Floor((world.Left - Scroll.X) * Scale + Area.X);
      int top = (int)Math.Floor((world.Top - Scroll.Y) * Scale + Area.Y);
      int right = (int)Math.Ceiling((world.Right - Scroll.X) * Scale + Area.X);
      int bottom = (int)Math.Ceiling((world.Bottom - Scroll.Y) * Scale + Area.Y);
      return new Rectangle(left, top, right - left, bottom - top);
    }

    public Vector2 ToWorld(Vector2 pixel) { return (pixel - new Vector2(Area.X, Area.Y)) / Scale + Scroll; }
  }

  // The game's set of layers drawn for one thing, and the thing on the map.
  sealed class Owner {
    public string Name;
    public Entity Entity;
    public readonly List<Sprite> Layers = new List<Sprite>();
  }

  sealed class Entity {
    public Vector3 Map;
    public Character Character;
  }

  // One scene layer: a sprite, one texel a world unit.
  sealed class Sprite {
    public Owner Owner;
    public string Id, Kind, Shader;
    public Rectangle Bounds;
    public bool Flat, Drawable;
    public Color Colour;
    public Color? Tint;
    public readonly List<Sprite> Extras = new List<Sprite>();
    public Texture2D Texture;
    Color[] pixels;
    Texture2D ring;

    public void Make(GraphicsDevice g) {
      if (!Drawable) return;
      int w = Bounds.Width, h = Bounds.Height;
      pixels = new Color[w * h];
      for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) {
          float u = (x + 0.5f) / w * 2 - 1, v = (y + 0.5f) / h * 2 - 1;
          pixels[y * w + x] = Kind == "ellipse" && u * u + v * v > 1 ? Color.Transparent : Colour;
        }
      Texture = new Texture2D(g, w, h);
      Texture.SetData(pixels);
    }

    // Whether the sprite is solid at a world point.
    public bool Solid(int x, int y) {
      x -= Bounds.X;
      y -= Bounds.Y;
      return pixels != null && x >= 0 && y >= 0 && x < Bounds.Width && y < Bounds.Height && pixels[y * Bounds.Width + x].A > 0;
    }

    // The outline shader's look: a ring one world unit wide around the solid pixels, one unit past the bounds.
    public Texture2D Ring(GraphicsDevice g) {
      if (ring != null || Texture == null) return ring;
      int w = Bounds.Width + 2, h = Bounds.Height + 2;
      Color[] around = new Color[w * h];
      for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) {
          int wx = Bounds.X + x - 1, wy = Bounds.Y + y - 1;
          if (Solid(wx, wy)) continue;
          for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++)
              if (Solid(wx + dx, wy + dy)) around[y * w + x] = Color.White;
        }
      ring = new Texture2D(g, w, h);
      ring.SetData(around);
      return ring;
    }
  }
}
