/*
 * Draws characters that scenery hides over the finished world pass, each in the effect chosen for
 * its group. Drawn records every layer of a pass per view and feeds the keyhole, and BeforePass
 * picks the layers whose owners need an effect. AfterPass runs Draw, which for each picked layer
 * finds the later sprites overlapping it, stamps them into Mask, paints the figure into Work,
 * multiplies Work by Mask, thins it into lines, dots or keyhole holes, and blends it onto the
 * saved targets. Settings are cached behind a change counter, per-pass lookups are cached until
 * AfterPass clears them, and any exception sets Broken, which keeps On false from then on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using UnderRailWorks;

// Show covered characters.
//
// Each group of characters (the player, hostiles, everyone else) has its own effect. After a
// pass has drawn, the sprites drawn over a masked character are stamped into a mask, the
// character is drawn into a work target - filled in its outline colour, or as the game draws
// it - cut to that mask, and laid over the frame.
internal static class ShowCovered {
  /// <summary>
  /// Starts at -1 so the first Refresh reads the settings, as long as the change counter differs
  /// from it.
  /// </summary>
  private static int settingsSeen = -1;
  /// <summary>
  /// anyKeyhole is true when any group uses Keyhole; it gates all keyhole work in Drawn, TileRoute
  /// and Tidy.
  /// </summary>
  private static bool on, anyKeyhole;
  private static CoveredEffect player, hostile, other;
  private static float opacity;
  // The views of the current pass: a view the game dropped leaves no entry, so nothing is kept
  // alive by this file.
  private static readonly ConditionalWeakTable<Object, View> Views = new ConditionalWeakTable<Object, View>();

  // A failure switches everything off until the game restarts.
  internal static bool Broken;

  /// <summary>
  /// Per thread: set by Drawn only when Keyhole.Layer succeeded and consumed by the next Route, so
  /// a route reaches the keyhole only straight after its own layer was recorded.
  /// </summary>
  [ThreadStatic]
  private static bool keyholeLayer;
  /// <summary>
  /// With PassClock, limits the debug shader-pass notes to one batch every 5000 ms.
  /// </summary>
  private static long passLast;
  private static readonly Stopwatch PassClock = Stopwatch.StartNew();
  /// <summary>
  /// Drives the drift of the Lines effect.
  /// </summary>
  private static readonly Stopwatch Clock = Stopwatch.StartNew();
  /// <summary>
  /// Per-owner lookups for one pass, cleared in AfterPass so a changed character or setting is seen
  /// on the next pass.
  /// </summary>
  private static readonly Dictionary<LayerSet, Character> Characters = new Dictionary<LayerSet, Character>();
  private static readonly Dictionary<LayerSet, CoveredEffect> Effects = new Dictionary<LayerSet, CoveredEffect>();

  /// <summary>
  /// Mask holds the covering sprites stamped in white; Work holds the figure. Both are sized to the
  /// back buffer by Targets.
  /// </summary>
  internal static RenderTarget2D Mask;
  internal static RenderTarget2D Work;
  private static SpriteBatch batch;
  internal static Texture2D White;
  /// <summary>
  /// These three record which batch is open, so CloseOpen can end it after an exception.
  /// </summary>
  private static GameBatch? gameOpen;
  private static bool ownOpen;
  private static DrawContext? worldOpen;
  /// <summary>
  /// The debug mask measurement runs only once while the game runs.
  /// </summary>
  private static bool maskMeasured;
  private static RenderTarget2D scratch;
  private static Texture2D dots;

  private const double LineSpeed = 3d;
  private const int LineRows = 3;

  // The outline colour where the target already has alpha.
  private static readonly BlendState Recolour = new BlendState {
    ColorSourceBlend = Blend.DestinationAlpha, ColorDestinationBlend = Blend.Zero,
    AlphaSourceBlend = Blend.DestinationAlpha, AlphaDestinationBlend = Blend.Zero };
  // The target kept only as far as the drawn alpha reaches.
  internal static readonly BlendState Multiply = new BlendState {
    ColorSourceBlend = Blend.Zero, ColorDestinationBlend = Blend.SourceAlpha,
    AlphaSourceBlend = Blend.Zero, AlphaDestinationBlend = Blend.SourceAlpha };

  /// <summary>
  /// Drawn holds every layer of the pass in draw order, Masked the layers to draw over; AfterPass
  /// empties both.
  /// </summary>
  private sealed class View {
    public readonly List<Layer> Drawn = new List<Layer>();
    public readonly List<Layer> Masked = new List<Layer>();
  }

  /// <summary>
  /// Copies the settings only when the change counter moved, so the getters can call it every time.
  /// </summary>
  private static void Refresh() {
    if (settingsSeen == CoveredSettings.Changes) return;
    settingsSeen = CoveredSettings.Changes;
    on = CoveredSettings.On;
    player = CoveredSettings.Player;
    hostile = CoveredSettings.Hostile;
    other = CoveredSettings.Other;
    anyKeyhole = player == CoveredEffect.Keyhole || hostile == CoveredEffect.Keyhole
      || other == CoveredEffect.Keyhole;
    // A FillTransparency of 25 gives an opacity of 0.75.
    opacity = 1f - CoveredSettings.FillTransparency / 100f;
  }

  internal static bool On {
    get {
      Refresh();
      return on && !Broken; }
  }

  /// <summary>
  /// Broken is tested before it is set, so only the first failure is written to the log.
  /// </summary>
  internal static void Failed(string where, Exception ex) {
    if (!Broken) WallVisionMod.Note("occluded characters: " + where
      + " failed, turned off until the game restarts: " + ex);
    Broken = true;
  }

  // A frame being saved with a save game is not drawn over.
  internal static bool Fits(GraphicsDevice g) {
    return !Interface.CapturingSaveScreenshot(g);
  }

  internal static bool HasOutline(LayerSet owner) {
    return Outlines.Has(owner);
  }

  // -- one frame ------------------------------------------------------

  // Every layer of one pass, in order.
  internal static void Drawn(WorldView view, DrawContext context, Layer layer, bool shaderPass) {
    keyholeLayer = false;
    // The flag is reset first, so a flag left by an earlier layer can never route a skipped one.
    if (shaderPass || !On || layer.IsNull) return;
    View state = Views.GetOrCreateValue(view.Key);
    // The first layer recorded in a pass starts the keyhole for this view.
    if (state.Drawn.Count == 0) Keyhole.Start(view, context);
    state.Drawn.Add(layer);
    if (!anyKeyhole || OutlinesOff()) return;
    try {
      Keyhole.Layer(layer);
      keyholeLayer = true;
    } catch (Exception ex) {
      Failed("keyhole", ex);
      // After a failure the keyhole's partial state is dropped.
      Keyhole.Abort();
    }
  }

  // The route of the layer just recorded goes to the keyhole.
  internal static void Route(Layer layer, LayerRoute route) {
    if (!keyholeLayer) return;
    keyholeLayer = false;
    try {
      Keyhole.Draw(layer, route);
    } catch (Exception ex) {
      Failed("keyhole", ex);
      Keyhole.Abort();
    }
  }

  /// <summary>
  /// Tiles reach the keyhole straight away; they are not recorded in Drawn.
  /// </summary>
  internal static void TileRoute(MapTile tile, LayerRoute route) {
    if (!On || !anyKeyhole) return;
    try {
      Keyhole.Tile(route);
    } catch (Exception ex) {
      Failed("keyhole", ex);
      Keyhole.Abort();
    }
  }

  /// <summary>
  /// Runs even when the feature is off; a failure is noted, with no abort.
  /// </summary>
  internal static void WorldDone(WorldView view, DrawContext context) {
    try {
      Keyhole.Done();
    } catch (Exception ex) {
      Failed("keyhole", ex);
    }
  }

  // The pass is about to draw. Record the masked layers.
  internal static void BeforePass(WorldView view) {
    View state = Views.GetOrCreateValue(view.Key);
    // Emptied before the On test, so a list from an earlier pass is never drawn.
    state.Masked.Clear();
    if (CoveredSettings.KeyholeDebug && PassClock.ElapsedMilliseconds - passLast > 5000) {
      passLast = PassClock.ElapsedMilliseconds;
      var layers = view.ShaderLayers;
      if (layers != null) foreach (var pair in layers) {
        // An empty list gives a default Layer, noted without an example.
        Layer layer = pair.Value.Count > 0 ? pair.Value[0] : new Layer();
        WallVisionMod.Note("shader pass: \"" + pair.Key + "\" x" + pair.Value.Count
          + (layer.IsNull ? "" : " e.g. entity " + (layer.Entity.IsNull ? "-"
            : layer.Entity.Key.GetType().Name) + " id " + (layer.Id ?? "-") + " at " + layer.Bounds));
      }
    }
    if (!On) return;
    foreach (var mask in Outlines.All(view)) {
      Layer layer = mask.Key;
      CoveredEffect effect = EffectFor(layer.Owner);
      // Keyhole characters are handled by the keyhole, not here.
      bool covered = effect != CoveredEffect.Off && effect != CoveredEffect.Keyhole;
      // Outline characters are drawn over only where the pair's value is true; filled, line and
      // dot characters always.
      if (covered && (mask.Value || effect != CoveredEffect.Outline)) state.Masked.Add(mask.Key);
    }
  }

  // After the pass: draw the masked layers over what covers them, then tidy.
  internal static void AfterPass(WorldView view, DrawContext context) {
    View state;
    // A view with nothing recorded has no state and nothing to tidy.
    if (!Views.TryGetValue(view.Key, out state)) return;
    try {
      if (state.Masked.Count > 0 && On) Draw(view, context, state);
    } catch (Exception ex) {
      Failed("drawing", ex);
    } finally {
      state.Drawn.Clear();
      state.Masked.Clear();
      Effects.Clear();
      Characters.Clear();
      outlinesOff = null;
    }
  }

  // -- what a layer is ------------------------------------------------

  // Which character a layer depicts, kept for the pass.
  internal static Character Character(LayerSet owner) {
    // A null owner is not cached; a missing character is, so it is looked up once per pass.
    if (owner.IsNull) return null;
    Character character;
    if (Characters.TryGetValue(owner, out character)) return character;
    character = owner.Entity.IsNull ? null : owner.Entity.Character;
    Characters[owner] = character;
    return character;
  }

  internal static CoveredEffect EffectFor(LayerSet owner) {
    if (owner.IsNull) return CoveredEffect.Off;
    CoveredEffect found;
    if (Effects.TryGetValue(owner, out found)) return found;
    Refresh();
    Character character = Character(owner);
    found = character == null || character.Opacity <= 0.01f ? CoveredEffect.Off
      : character.IsPlayer ? player : Hostile(character) ? hostile : other;
    Effects[owner] = found;
    return found;
  }

  private static bool Hostile(Character character) {
    return character.IsHostile;
  }

  // The game's own "no outlines" option, read once per pass.
  private static bool? outlinesOff;
  /// <summary>
  /// A failed read counts as outlines on, and is cached like a real answer.
  /// </summary>
  private static bool OutlinesOff() {
    if (outlinesOff.HasValue) return outlinesOff.Value;
    try {
      outlinesOff = Outlines.GameOff;
    } catch { outlinesOff = false; }
    return outlinesOff.Value;
  }

  // -- targets and batches --------------------------------------------

  // The targets, and with all also the batch and the textures.
  internal static void Release(bool all) {
    if (Mask != null) Mask.Dispose();
    Mask= null;
    if (Work != null) Work.Dispose();
    Work= null;
    if (all) {
      if (batch != null) batch.Dispose();
      batch = null;
      if (White != null) White.Dispose();
      White = null;
      if (dots != null) dots.Dispose();
      dots = null;
      if (scratch != null) scratch.Dispose();
      scratch= null;
    }
  }

  // Called once per frame: release the targets when everything is off.
  internal static void Tidy() {
    Refresh();
    // Targets are freed when off or broken; the keyhole's also when no group uses it.
    if (!on || Broken) {
      if (Mask != null || Work != null) Release(false);
      Keyhole.Release(false);
    } else if (!anyKeyhole) {
      Keyhole.Release(false);
    }
  }

  // Both targets sized to the back buffer.
  internal static void Targets(GraphicsDevice g) {
    Mask = Sized(g, Mask);
    Work = Sized(g, Work);
    // A 1x1 white texture, tinted for every flat fill and stripe.
    if (White == null || White.IsDisposed) {
      White = new Texture2D(g, 1, 1);
      White.SetData(new Color[] {Color.White});
    }
  }

  internal static RenderTarget2D Sized(GraphicsDevice g, RenderTarget2D t) {
    int width = g.PresentationParameters.BackBufferWidth;
    int height = g.PresentationParameters.BackBufferHeight;
    // Reused when it is live and matches the back buffer; otherwise replaced.
    if (t != null && !t.IsDisposed && t.Width == width && t.Height == height) return t;
    if (t != null) t.Dispose();
    // PreserveContents keeps a target's pixels while another is bound, as Draw reads Mask after
    // switching to Work.
    return new RenderTarget2D(g, width, height, false, SurfaceFormat.Color,
      DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
  }

  /// <summary>
  /// Opaque blending writes transparent black instead of blending it, so exactly the area is reset
  /// and the rest of the target is left.
  /// </summary>
  internal static void Clear(SpriteBatch b, Rectangle area) {
    b.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp,
      DepthStencilState.None, RasterizerState.CullNone);
    b.Draw(White, area, Color.Transparent);
    b.End();
  }

  internal static Rectangle PlacedOf(Layer layer) {
    return layer.Bounds;
  }

  internal static string IdOf(Layer layer) {
    return layer.Id;
  }

  internal static bool Flat(Layer layer) {
    return layer.IsFlat;
  }

  // The game's batch, with the given effect.
  private static void BeginGame(GameBatch game, SpriteSortMode sort, RasterizerState rasterizer, Effect effect) {
    // Records the batch as open so EndGame or CloseOpen ends it.
    game.Begin(sort, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, rasterizer, effect);
    gameOpen = game;
  }

  private static void EndGame() {
    // The field is cleared before End, so a throwing End is not retried by CloseOpen.
    GameBatch? open = gameOpen;
    gameOpen = null;
    if (open != null) open.Value.End();
  }

  // Our own batch for the painting steps.
  private static void BeginOwn(BlendState blend, SamplerState sampler, RasterizerState rasterizer=null) {
    batch.Begin(SpriteSortMode.Immediate, blend, sampler, DepthStencilState.None,
      rasterizer ?? RasterizerState.CullNone);
    ownOpen = true;
  }

  private static void EndOwn() {
    ownOpen = false;
    batch.End();
  }

  internal static void BeginBatch(GameBatch game, SpriteSortMode sort, RasterizerState rasterizer) {
    BeginGame(game, sort, rasterizer, null);
  }

  private static void BeginWorld(WorldView view, DrawContext context) {
    view.BeginLikeWorld(context, null, DepthStencilState.None);
    worldOpen = context;
  }

  private static void EndWorld() {
    DrawContext? open = worldOpen;
    worldOpen = null;
    if (open != null) open.Value.EndBatch();
  }

  // An exception must not leave a batch open for good.
  internal static void CloseOpen() {
    // Each flag is cleared before its End, and errors from End are swallowed so every batch gets
    // its turn.
    if (ownOpen) {
      ownOpen = false;
      try { batch.End(); } catch { }
    }
    GameBatch? open = gameOpen;
    if (open != null) {
      gameOpen = null;
      try { open.Value.End(); } catch { }
    }
    DrawContext? world = worldOpen;
    if (world != null) {
      worldOpen = null;
      try { world.Value.EndBatch(); } catch { }
    }
  }

  // -- one pass -------------------------------------------------------

  private static void Draw(WorldView view, DrawContext context, View state) {
    GraphicsDevice g = context.Device;
    // Save screenshots are left as the game drew them.
    if (!Fits(g)) return;
    int width = g.PresentationParameters.BackBufferWidth;
    int height = g.PresentationParameters.BackBufferHeight;
    Rectangle screen = new Rectangle(0, 0, width, height);

    // Per-layer state: the layers of one pass do not move while it is drawn.
    List<Layer> drawn = state.Drawn;
    // Both arrays run parallel to drawn; layers that are not drawable keep an empty rectangle and
    // false, so they never cover.
    Rectangle[] placed = new Rectangle[drawn.Count];
    bool[] cover = new bool[drawn.Count];
    for (int i = 0; i < drawn.Count; i++) {
      Layer layer = drawn[i];
      if (!layer.Drawable) continue;
      placed[i] = PlacedOf(layer);
      // Only solid scenery covers: flat layers and other characters never hide a figure.
      cover[i] = !Flat(layer) && Character(layer.Owner) == null;
    }

    List<KeyValuePair<Layer, List<Layer>>> work = new List<KeyValuePair<Layer, List<Layer>>>();
    foreach (Layer masked in state.Masked) {
      List<Layer> hides = Covering(masked, drawn, placed, cover);
      if (hides.Count > 0) work.Add(new KeyValuePair<Layer, List<Layer>>(masked, hides));
    }
    // Nothing covered: the targets and batch are not touched.
    if (work.Count == 0) return;

    Targets(g);
    // A new device needs a new batch.
    if (batch == null || batch.GraphicsDevice != g) batch = new SpriteBatch(g);
    // The game's targets, viewport and scissor are saved to be restored after each figure and in
    // the finally.
    RenderTargetBinding[] targets = g.GetRenderTargets();
    Viewport viewport = g.Viewport;
    Rectangle scissor = g.ScissorRectangle;
    // A scissor away from the origin marks a clipped view, whose clip is used for the final blend
    // and the resumed batch.
    bool clipped = scissor.X != 0 || scissor.Y != 0;
    RasterizerState clip = clipped ? view.Clip : null;
    // The game's batch must be closed before targets change; the finally resumes it.
    context.EndBatch();
    try {
      // One world unit in pixels at this zoom, at least 1: zoom 1.5 with 2 pixels per unit gives
      // 3.
      int cell = Math.Max(1, (int)Math.Round(view.Zoom * Interface.PixelsPerUnit));
      GameBatch game = context.Batch;
      LayerShader outline = LayerShader.Find("Outline");
      Effect effect = outline.IsNull ? null : outline.Effect(context, view);
      foreach (KeyValuePair<Layer, List<Layer>> figure in work) {
        CoveredEffect kind = EffectFor(figure.Key.Owner);
        bool lines = kind == CoveredEffect.Lines;
        bool speckles = kind == CoveredEffect.Dither;
        // Fill, Lines and Dither paint the figure in one flat colour; the other effects draw it
        // through the outline shader.
        bool solid = lines || speckles || kind == CoveredEffect.Fill;
        Rectangle area = PlacedOf(figure.Key);
        // A step past the layer's bounds, which also covers its outline.
        area.Inflate(8, 8);
        // In pixels and cut to the screen; a figure wholly off screen is skipped.
        Rectangle stencil = Rectangle.Intersect(Interface.ToPixels(area), screen);
        if (stencil.Width <= 0 || stencil.Height <= 0) continue;

        // 1. The stencil: the sprites drawn over the figure.
        g.SetRenderTarget(Mask);
        Clear(batch, stencil);
        BeginWorld(view, context);
        foreach (Layer part in figure.Value) Silhouette(context, part);
        EndWorld();
        // In debug, the first stencil is compared once against the world batch.
        if (CoveredSettings.KeyholeDebug && !maskMeasured) {
          maskMeasured = true;
          MeasureMask(g, view, context, figure.Value, stencil);
        }

        // 2. The work target: the whole figure.
        g.SetRenderTarget(Work);
        Clear(batch, stencil);
        if (solid) {
          // The body parts of the owner, recoloured in its outline colour.
          BeginWorld(view, context);
          foreach (Layer drawnLayer in drawn) {
            if (drawnLayer.Owner != figure.Key.Owner || !drawnLayer.Drawable) continue;
            // Markers and shields are left out of the body.
            if (NotBody(IdOf(drawnLayer))) continue;
            Silhouette(context, drawnLayer);
          }
          EndWorld();
          object parameter = figure.Key.ShaderParameter("OutlineColor");
          // The owner's outline colour when the parameter holds a Color, white otherwise.
          Color colour = parameter is Color ? (Color)parameter : Color.White;
          // Drawing the colour over the stencil with Recolour turns each painted pixel into the
          // colour scaled by its alpha; empty pixels stay empty.
          BeginOwn(Recolour, SamplerState.PointClamp);
          batch.Draw(White, stencil, colour);
          EndOwn();
        } else {
          // The layer as the game draws it, through the outline shader.
          BeginGame(game, SpriteSortMode.Immediate, RasterizerState.CullNone, effect);
          outline.SetParameters(effect, figure.Key, view);
          figure.Key.DrawAsGame(context, view);
          EndGame();
        }
        // 3. Everything outside the stencil goes.
        BeginOwn(Multiply, SamplerState.PointClamp);
        // The same rectangle as source and destination keeps Mask and Work pixel-aligned: a mask
        // alpha of 0 erases, 1 keeps.
        batch.Draw(Mask, stencil, stencil, Color.White);
        EndOwn();
        // Lines and dots thin the result further, again by multiplying.
        if (lines) Lines(stencil, cell); else if (speckles) Dots(g, stencil, cell);
        // The keyhole's holes erased from the result.
        if (Keyhole.Holes.Count > 0) {
          BeginOwn(Multiply, SamplerState.LinearClamp);
          foreach (Rectangle hole in Keyhole.Holes) {
            if (hole.Intersects(stencil))
              batch.Draw(Keyhole.Erase(g), hole, Color.White);
          }
          EndOwn();
        }

        // No saved targets means the back buffer.
        if (targets.Length == 0) g.SetRenderTarget(null);
        else g.SetRenderTargets(targets);
        g.Viewport = viewport;
        g.ScissorRectangle = scissor;
        // 4. The result, over what the game drew.
        BeginOwn(BlendState.AlphaBlend, SamplerState.PointClamp, clip);
        // Color.White times opacity scales all four channels, which fits premultiplied blending.
        batch.Draw(Work, stencil, stencil, Color.White * opacity);
        EndOwn();
      }
    } catch (Exception ex) {
      // Any batch left open is ended first; the finally still restores the device.
      CloseOpen();
      Failed("drawing", ex);
    } finally {
      if (targets.Length == 0) g.SetRenderTarget(null);
      else g.SetRenderTargets(targets);
      g.Viewport = viewport;
      g.ScissorRectangle = scissor;
      context.ResumeBatch(clip);
    }
  }

  // -- debug: the mask against the world batch over one bound box -----
  private static void MeasureMask(GraphicsDevice g, WorldView view, DrawContext context,
                                  List<Layer> layers, Rectangle area) {
    try {
      // The covering layers are drawn through the world batch into Work, to compare with Mask over
      // the same area.
      g.SetRenderTarget(Work);
      Clear(batch, area);
      view.BeginLikeWorld(context, null, DepthStencilState.None);
      foreach (Layer part in layers) Silhouette(context, part);
      context.EndBatch();
      // A 1x1 target is bound so that neither Mask nor Work is bound while its pixels are read.
      if (scratch == null || scratch.IsDisposed) scratch = new RenderTarget2D(g, 1, 1);
      g.SetRenderTarget(scratch);
      int sw = area.Width, sh = area.Height;
      int n = sw * sh;
      var plain = new Color[n];
      var world = new Color[n];
      Mask.GetData(0, area, plain, 0, n);
      Work.GetData(0, area, world, 0, n);
      Func<Color[], int> cover = px => {
        int s = 0;
        foreach (var c in px) if (c.A > 8) s++;
        return s;
      };
      // Counts pixels where the covered state of the world picture and of the mask moved by (dx,
      // dy) differ; mask pixels moved in from outside count as uncovered.
      Func<int, int, int> differ = (dx, dy) => {
        int d = 0;
        for (int y = 0; y < sh; y++)
          for (int x = 0; x < sw; x++) {
            int px = x - dx, py = y - dy;
            bool a = px >= 0 && py >= 0 && px < sw && py < sh && plain[py * sw + px].A > 8;
            bool b = world[y * sw + x].A > 8;
            if (a != b) { d++; }
          }
        return d;
      };
      int none = differ(0, 0);
      int best = none, bx = 0, by = 0;
      // All 49 shifts from -3 to 3 are tried; a shift wins only if strictly better, so ties keep
      // no shift.
      for (int dy = -3; dy <= 3; dy++)
        for (int dx = -3; dx <= 3; dx++) {
          int d = differ(dx, dy);
          if (d < best) { best = d; bx = dx; by = dy; }
        }
      WallVisionMod.Note("fillmask: area " + area + ", " + layers.Count
        + " covering layers; covered pixels: mask " + cover(plain) + ", world batch " + cover(world)
        + "; differ " + none + "; best shift " + bx + "," + by + " (mask moved by it)"
        + " differs " + best);
      WorldDraw.SavePicture(WallVisionMod.Self, Mask, "fillmask-mask", area);
      WorldDraw.SavePicture(WallVisionMod.Self, Work, "fillmask-world", area);
      g.SetRenderTarget(Work);
      // Work is cleared again so the measurement leaves nothing behind.
      Clear(batch, area);
    } catch (Exception ex) {
      CloseOpen();
      WallVisionMod.Note("fillmask: measuring failed: " + ex.Message);
    }
  }

  // Horizontal bands, three cells apart, drifting downward.
  private static void Lines(Rectangle area, int cell) {
    int step = LineRows * cell;
    // Bands move 3 cells a second, a whole step each second; the remainder keeps the phase inside
    // one step.
    int falling = (int)(Clock.Elapsed.TotalSeconds * LineSpeed * cell) % step;
    // The first band edge at or above area.Y that lies on the drifting screen grid. With cell 2,
    // step 6, falling 4 and area.Y 11: (11-4)%6 is 1, so y0 is 10. Adding step before the second
    // modulo keeps it right when area.Y is below falling.
    int y0 = area.Y - ((area.Y - falling) % step + step) % step;
    BeginOwn(Multiply, SamplerState.PointClamp);
    // Under Multiply, each white band of one cell keeps the figure and the transparent rest of the
    // step erases it.
    for (int y = y0; y < area.Bottom; y += step) {
      batch.Draw(White, new Rectangle(area.X, y, area.Width, cell), Color.White);
      batch.Draw(White, new Rectangle(area.X, y + cell, area.Width, step - cell), Color.Transparent);
    }
    EndOwn();
  }

  // A 4x4 cell speckle tile, two cells lit, drawn over the stencil on-grid.
  private static void Dots(GraphicsDevice g, Rectangle area, int cell) {
    if (dots == null || dots.IsDisposed) {
      Color[] c = new Color[16];
      for (int i = 0; i < 16; i++) c[i] = Color.Transparent;
      // Texel 0 is row 0, column 0 and texel 10 is row 2, column 2.
      c[0] = Color.White; c[10] = Color.White; // offset rows
      dots = new Texture2D(g, 4, 4);
      dots.SetData(c);
    }
    int unit = 4 * cell;
    // Rounds down to the grid so the pattern stays fixed on screen: cell 3 gives unit 12, and
    // area.X 25 gives x0 24.
    int x0 = area.X / unit * unit;
    int y0 = area.Y / unit * unit;
    Rectangle fill = new Rectangle(x0, y0, area.Right - x0, area.Bottom - y0);
    BeginOwn(Multiply, SamplerState.PointWrap);
    // The source is in texels, one per cell; x0 / cell is a multiple of 4, so PointWrap starts the
    // tile at texel 0, and sizes are rounded up to whole cells.
    batch.Draw(dots, fill, new Rectangle(x0 / cell, y0 / cell,
      (fill.Width + cell - 1) / cell, (fill.Height + cell - 1) / cell), Color.White);
    EndOwn();
  }

  internal static bool NotBody(string id) {
    // These ids are kept out of the filled body.
    return id == "marker" || id == "shield" || id == "SHD";
  }

  // The sprites drawn after the owner's last layer that reach its bounds.
  private static List<Layer> Covering(Layer outlineLayer, List<Layer> drawn, Rectangle[] placed, bool[] cover) {
    List<Layer> result = new List<Layer>();
    LayerSet owner = outlineLayer.Owner;
    if (owner.IsNull) return result;
    int index = -1;
    // Keeps the last index of the owner, so only sprites after all of its layers can cover it.
    for (int i = 0; i < drawn.Count; i++) if (drawn[i].Owner == owner) index = i;
    if (index < 0) return result;
    // The outline reaches 8px past the layer, so any sprite near its edge covers it.
    Rectangle box = PlacedOf(outlineLayer);
    box.Inflate(8, 8);
    for (int i = index + 1; i < drawn.Count; i++) {
      // Tested against the picked layer's own bounds, not against the owner's other layers.
      if (!cover[i] || drawn[i].Owner == owner || !placed[i].Intersects(box)) continue;
      result.Add(drawn[i]);
    }
    return result;
  }

  // A layer drawn in white, with the alpha of its own tint.
  internal static void Silhouette(DrawContext context, Layer layer) {
    Color? chosen = layer.Tint;
    // A null tint gives full alpha; a tint alpha of 128 gives white at about 0.5.
    layer.Draw(context, Color.White * ((chosen == null ? 255 : chosen.Value.A) / 255f));
  }
}
