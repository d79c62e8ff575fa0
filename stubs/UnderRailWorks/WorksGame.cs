/*
 * A stand-in for the game (UnderRailWorks), which can't be had here: a window that loads the mods
 * of an assembly, and at 60 frames a second ticks them and draws the scene's view with the mods'
 * hooks in the game's order: the world pass with its routes and front pictures, then the shader
 * pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace UnderRailWorks {
  public sealed class WorksGame : Game {
    internal static WorksGame Current;
    internal readonly Scene Scene;
    readonly Assembly modAssembly;
    readonly List<WorksMod> mods = new List<WorksMod>();
    RenderTarget2D frame;
    RenderTarget2D current;
    readonly List<PassPicture> fronts = new List<PassPicture>();
    Painter painter;
    SpriteBatch own;

    public WorksGame(string scenePath, Assembly mods) {
      Current = this;
      Scene = Scene.Read(scenePath);
      modAssembly = mods;
      GraphicsDeviceManager graphics = new GraphicsDeviceManager(this);
      graphics.PreferredBackBufferWidth = Scene.Width;
      graphics.PreferredBackBufferHeight = Scene.Height;
      IsFixedTimeStep = true;
      TargetElapsedTime = TimeSpan.FromSeconds(1d / 60);
    }

    internal View View { get { return Scene.View; } }

    protected override void LoadContent() {
      GraphicsDevice g = GraphicsDevice;
      frame = Picture();
      own = new SpriteBatch(g);
      painter = new Painter { Device = g, Batch = new SpriteBatch(g), View = View };
      Scene.MakeSprites(g);
      string name = modAssembly.GetName().Name;
      foreach (Type type in modAssembly.GetExportedTypes()) {
        if (type.IsAbstract || !type.IsSubclassOf(typeof(WorksMod))) continue;
        WorksMod mod = (WorksMod)Activator.CreateInstance(type);
        mod.Name = name;
        mod.Log = new ModLog(name);
        mods.Add(mod);
        mod.Load();
      }
    }

    // On exit the mods are unloaded and their hooks dropped.
    protected override void Dispose(bool disposing) {
      if (disposing) UnloadMods();
      base.Dispose(disposing);
    }

    void UnloadMods() {
      foreach (WorksMod mod in mods) {
        mod.Unload();
        foreach (Hook<WorldEvent> hook in new[] { WorldDraw.LayerStarting, WorldDraw.WorldDone,
            WorldDraw.ShaderPassStarting, WorldDraw.ShaderPassDone }) hook.Remove(mod);
        WorldDraw.RouteLayer.Remove(mod);
        WorldDraw.RouteTileExtras.Remove(mod);
        WorldDraw.InterfaceOffset.Remove(mod);
        GameEvents.Update.Remove(mod);
        Outlines.Remove(mod);
      }
      mods.Clear();
    }

    protected override void Update(GameTime time) {
      // As the options screen would apply a change to the options file.
      foreach (WorksMod mod in mods)
        foreach (ModConfig config in mod.Configs) config.ReadIfChanged();
      GameEvents.Update.Fire(time);
    }

    protected override void Draw(GameTime time) {
      DrawView();
      GraphicsDevice.SetRenderTarget(null);
      own.Begin(SpriteSortMode.Deferred, BlendState.Opaque);
      own.Draw(frame, Vector2.Zero, Color.White);
      own.End();
    }

    // The last frame drawn, as PNG.
    public void SaveFrame(string path) {
      using (Stream file = File.Create(path)) frame.SaveAsPng(file, frame.Width, frame.Height);
    }

    // One frame drawn as a save game's screenshot, into the file.
    public void SaveScreenshot(string path) {
      Interface.Capturing = true;
      try { DrawView(); } finally { Interface.Capturing = false; }
      SaveFrame(path);
    }

    // The top-most character whose sprite is solid at the hover point; scenery over it blocks the
    // pick unless a mod picks through it.
    public string HoverPick() {
      Vector2 at = View.ToWorld(Scene.Hover.Value);
      int x = (int)Math.Floor(at.X), y = (int)Math.Floor(at.Y);
      for (int i = Scene.Layers.Count - 1; i >= 0; i--) {
        Sprite s = Scene.Layers[i];
        if (!s.Solid(x, y) || s.Flat) continue;
        Character character = new LayerSet(s.Owner).Entity.Character;
        if (character != null)
          return character.Name + (Outlines.Has(new LayerSet(s.Owner)) ? ", outlined" : ", not outlined");
        if (!Outlines.PicksThrough) break;
      }
      return "nothing";
    }

    public bool HasHover { get { return Scene.Hover != null; } }

    RenderTarget2D Picture() {
      RenderTarget2D picture = new RenderTarget2D(GraphicsDevice, Scene.Width, Scene.Height, false, SurfaceFormat.Color,
        DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
      GraphicsDevice.SetRenderTarget(picture);
      GraphicsDevice.Clear(Color.Transparent);
      return picture;
    }

    void Bind(RenderTarget2D picture) {
      GraphicsDevice.SetRenderTarget(picture);
      if (View.Clip != null) GraphicsDevice.ScissorRectangle = View.Area;
    }

    // The world pass, then the shader pass, of the one view.
    void DrawView() {
      GraphicsDevice g = GraphicsDevice;
      WorldView view = new WorldView(View);
      DrawContext context = new DrawContext(painter);
      Bind(frame);
      g.Clear(Color.Black);
      current = frame;
      context.ResumeBatch(View.Clip);
      foreach (Sprite s in Scene.Layers) {
        Layer layer = new Layer(s);
        WorldDraw.LayerStarting.Fire(new WorldEvent { View = view, Context = context, Layer = layer });
        LayerRoute route = new LayerRoute(this, layer, new MapTile());
        WorldDraw.RouteLayer.Fire(route);
        Routed(route, s);
        if (s.Extras.Count == 0) continue;
        route = new LayerRoute(this, new Layer(), new MapTile(s));
        WorldDraw.RouteTileExtras.Fire(route);
        foreach (Sprite extra in s.Extras) Routed(route, extra);
      }
      context.EndBatch();
      WorldDraw.WorldDone.Fire(new WorldEvent { View = view, Context = context });

      Bind(frame);
      own.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
      foreach (PassPicture front in fronts) {
        own.Draw(front.Below.Target, Vector2.Zero, Color.White);
        own.Draw(front.Target, Vector2.Zero, Color.White);
      }
      own.End();
      foreach (PassPicture front in fronts) {
        front.Below.Target.Dispose();
        front.Target.Dispose();
      }
      fronts.Clear();

      WorldDraw.ShaderPassStarting.Fire(new WorldEvent { View = view });
      context.ResumeBatch(View.Clip);
      if (View.ShaderLayers != null)
        foreach (KeyValuePair<string, List<Layer>> pair in View.ShaderLayers)
          foreach (Layer layer in pair.Value) {
            WorldDraw.LayerStarting.Fire(new WorldEvent { View = view, Context = context, Layer = layer, ShaderPass = true });
            if (layer.Drawable) layer.DrawAsGame(context, view);
          }
      WorldDraw.ShaderPassDone.Fire(new WorldEvent { View = view, Context = context });
      context.EndBatch();
    }

    // A layer as routed: into the current picture unless hidden, then into each picture asked for.
    void Routed(LayerRoute route, Sprite s) {
      if (!s.Drawable) return;
      DrawContext context = new DrawContext(painter);
      Layer layer = new Layer(s);
      if (!route.Hidden) layer.DrawAsGame(context, new WorldView(View));
      if (route.Also.Count == 0) return;
      context.EndBatch();
      foreach (KeyValuePair<PassPicture, BlendState> into in route.Also) {
        Bind(into.Key.Target);
        context.Batch.Begin(SpriteSortMode.Deferred, into.Value, SamplerState.PointClamp, DepthStencilState.None,
          View.Clip ?? RasterizerState.CullNone, null);
        layer.DrawAsGame(context, new WorldView(View));
        context.EndBatch();
      }
      Bind(current);
      context.ResumeBatch(View.Clip);
    }

    // From here on the current picture is a new front picture, with its picture below.
    internal PassPicture Split() {
      DrawContext context = new DrawContext(painter);
      context.EndBatch();
      PassPicture front = new PassPicture { Target = Picture(), Below = new PassPicture { Target = Picture() } };
      fronts.Add(front);
      current = front.Target;
      Bind(current);
      context.ResumeBatch(View.Clip);
      return front;
    }
  }

  // The game's drawing state for a view: its device, its batch and how that batch was begun.
  sealed class Painter {
    public GraphicsDevice Device;
    public SpriteBatch Batch;
    public View View;
    public Effect Effect;
  }
}
