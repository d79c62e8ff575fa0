/*
 * Keyhole runs once per world draw pass. Start resets the pass state, Layer and then Draw are
 * called for each layer in order, Done ends the pass, and Abort drops it. While layers are drawn,
 * it gathers each keyhole target's body layers and marks a target covered when someone else's
 * standing scenery overlaps that body. At the first layer after a target that needs a hole, it
 * splits the front picture off and records every later layer in After. Done steps each fade
 * against the clock. When the pass was split, Done cuts a soft round hole into the front picture
 * and fills it with the recorded layers that were not covering the target. The covered sets, fade
 * strengths and hole positions are double-buffered and swapped at Done, so each pass reads the
 * previous pass's results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using UnderRailWorks;

/// <summary>
/// Cuts a see-through hole in the scenery drawn in front of a target shown with the keyhole effect,
/// fading it in and out, and draws what stands behind that scenery into the hole.
/// </summary>
static partial class Keyhole
{
  /// <summary>
  /// Both are set by Start and replaced with empty values by Reset; Into(InterfacePlace) checks
  /// passContext.IsNull to tell whether a pass is running.
  /// </summary>
  static WorldView pass;
  static DrawContext passContext;

  /// <summary>
  /// This is only valid between Start and Reset, because it reads the device from the current
  /// pass's context.
  /// </summary>
  static GraphicsDevice G { get { return passContext.Device; } }
  static Rectangle ScreenRect { get {
    GraphicsDevice g = G;
    return new Rectangle(0, 0, g.PresentationParameters.BackBufferWidth, g.PresentationParameters.BackBufferHeight);
  } }

  // =================================================================
  //  Finding the targets
  // =================================================================
  //  The state of the pass in progress.  open is the target whose layers are
  //  being drawn now; Targets the targets found this pass; After everything drawn
  //  since the split, in order; index is the ordinal of the next layer; split is
  //  whether the split was made; splitNext, that a split is wanted; splitNow,
  //  that the split is to be made at the next draw; front, the front picture;
  //  intoTarget / intoAt, the picture being drawn into and where it sits on
  //  screen, so Into() can tell an interface place where it is drawn.
  static readonly List<Target> Targets = new List<Target>();
  /// <summary>
  /// After holds the layers recorded by Draw from the split onwards. Each entry keeps its layer
  /// index, so CutHoles can tell whether it came before or after a target's last layer.
  /// </summary>
  static readonly List<Drawn> After = new List<Drawn>();

  static Target open;
  static int index;
  static bool split;
  static bool splitNext;
  static bool splitNow;
  static bool capturePass;
  static bool floorJustDrawn;
  static PassPicture front;
  static RenderTarget2D intoTarget;
  static Vector2 intoAt;
  static double lastDone;

  // The fade of each target's hole, timed against the clock rather than the
  // frame; step is how far it moves this pass, and lastDone when the last pass ended.
  const float FadeSeconds = 0.2f;
  /// <summary>
  /// The fraction of a full fade covered this pass. It is at most 0.1 / FadeSeconds = 0.5, and at
  /// 60 passes a second it is about 0.0167 / 0.2 ≈ 0.083, so a hole fully opens in about 12 passes.
  /// </summary>
  static float step;

  // The targets found covered in the last pass and in this one.
  static HashSet<object> covered = new HashSet<object>();
  /// <summary>
  /// Draw fills coveredNow while the current pass runs. Done swaps it into covered, so Layer and
  /// CutHoles always see the previous pass's result.
  /// </summary>
  static HashSet<object> coveredNow = new HashSet<object>();

  /// <summary>The key of whom this layer set was drawn for.</summary>
  static object Who(LayerSet owner) { return owner.Entity.Key ?? owner.Key; }
  /// <summary>
  /// Holds the fade of each target key, from 0 to 1. CutHoles writes only the targets still above
  /// zero into strengthNow, and Done swaps the two, so a target missing from the new dictionary
  /// reads as 0 next pass.
  /// </summary>
  static Dictionary<object, float> strength = new Dictionary<object, float>();
  static Dictionary<object, float> strengthNow = new Dictionary<object, float>();
  static float Strength(LayerSet owner) { float s; return strength.TryGetValue(Who(owner), out s) ? s : 0f; }
  static readonly Stopwatch clock = Stopwatch.StartNew();

  /// <summary>Whether this layer set is shown with the keyhole effect.</summary>
  static bool IsTarget(LayerSet owner)
  {
    // A null set is never a target. The set must also have an outline and use the keyhole effect.
    return !owner.IsNull && ShowCovered.HasOutline(owner) && ShowCovered.EffectFor(owner) == CoveredEffect.Keyhole;
  }

  /// <summary>How much of this layer overlaps the bodies of a target.</summary>
  static int OverBody(Target t, Layer piece)
  {
    // Sums the overlap of the piece with each body layer, so a piece over two body layers counts
    // both.
    int cells = 0;
    foreach (Layer body in t.Bodies) cells += piece.SolidOverlap(body, 2);
    return cells;
  }

  /// <summary>Whether a layer is standing scenery: not flat, not a character's, and part of a body.</summary>
  static bool Standing(Layer layer)
  {
    // The three checks are all needed: flat layers are floors, character layers belong to people,
    // and layers whose id is marked as not a body never count as scenery that stands.
    return !ShowCovered.Flat(layer) && ShowCovered.Character(layer.Owner) == null && !ShowCovered.NotBody(layer.Id);
  }

  /// <summary>Where a layer stands on the map, or a NaN one if it has no entity.</summary>
  static Vector2 Map(LayerSet owner)
  {
    // The NaN result makes InFront return false, so a layer without a map position never counts as
    // in front.
    MapObject entity = owner.IsNull ? default(MapObject) : owner.Entity;
    if (entity.IsNull) return new Vector2(float.NaN);
    Vector3 m = entity.MapPosition;
    return new Vector2(m.X, m.Y);
  }

  /// <summary>Tells an interface place where on screen the picture being drawn into sits, when it is the one bound.</summary>
  internal static void Into(InterfacePlace place)
  {
    // Outside a pass, or when no picture is being drawn into, the place is left untouched.
    if (intoTarget == null || passContext.IsNull) return;
    RenderTargetBinding[] now = G.GetRenderTargets();
    // The offset is given only while intoTarget is actually bound, because the picture's pixel 0,0
    // then stands for intoAt on screen.
    if (now.Length > 0 && now[0].RenderTarget == intoTarget) place.From = intoAt;
  }

  /// <summary>Starts a pass over the world's layers.</summary>
  internal static void Start(WorldView view, DrawContext context)
  {
    pass = view;
    passContext = context;
    // A save screenshot pass makes no split and cuts no holes, so the screenshot shows the plain
    // scene.
    capturePass = Interface.CapturingSaveScreenshot(G);
    Targets.Clear();
    After.Clear();
    // Holes is rebuilt each pass by CutHoles, while lastHoles keeps the previous pass's holes for
    // InFrontOfLastHole.
    Holes.Clear();
    // A save screenshot pass keeps what was found covered so far.
    if (!capturePass) coveredNow.Clear();
    open = null;
    index = 0;
    split = false;
    splitNext = false;
    splitNow = false;
    front = null;
    intoTarget = null;
    floorJustDrawn = false;
  }

  // =================================================================
  //  Drawing them back
  // =================================================================

  /// <summary>Notes a layer about to be drawn: grows the targets and decides where the front picture is split off.</summary>
  internal static void Layer(Layer layer)
  {
    // Draw reads index - 1 as this layer's ordinal, so Layer must run before Draw for the same
    // layer.
    int at = index++;
    LayerSet owner = layer.Owner;

    // Consecutive layers of the same owner keep extending the open target.
    if (open != null && open.Owner == owner) { Grow(open, layer, at); return; }
    if (open != null)
    {
      // Leaving a target: split after it when it is covered or its hole still shows.
      if (!split && open.HasBody && (covered.Contains(Who(open.Owner)) || Strength(open.Owner) > 0f)) splitNext = true;
      open = null;
    }

    if (IsTarget(owner))
    {
      // A target whose layers come back after other layers are drawn reuses its entry, so its body
      // keeps growing.
      open = Targets.Find(x => x.Owner == owner);
      if (open == null) { open = new Target { Owner = owner }; Targets.Add(open); }
      Grow(open, layer, at);
      return;
    }

    // Split once, at the first layer after a target that wants it, or at the
    // first one standing in front of where a hole was last pass.
    if (split || !splitNext && !InFrontOfLastHole(layer)) return;
    // No split while a save screenshot is being captured.
    if (Interface.CapturingSaveScreenshot(G)) return;
    // The split itself is made in Draw, where the layer's route is available.
    splitNow = true;
  }

  /// <summary>Whether a layer about to be drawn is standing in front of where one of the last pass's holes was.</summary>
  static bool InFrontOfLastHole(Layer layer)
  {
    // Layers drawn with a shader, undrawable layers and layers that do not stand are never a
    // reason to split.
    if (lastHoles.Count == 0 || !layer.Drawable || layer.ShaderName != null || !Standing(layer)) return false;
    Rectangle pixels = Interface.ToPixels(layer.Bounds);
    foreach (LastHole h in lastHoles)
      if (InFront(layer, pixels, h.Circle, h.Map)) return true;
    return false;
  }

  /// <summary>Whether a layer's picture overlaps the circle and the layer stands at or past the target's map cell.</summary>
  static bool InFront(Layer layer, Rectangle pixels, Rectangle circle, Vector2 at)
  {
    if (!pixels.Intersects(circle) || float.IsNaN(at.X)) return false;
    Vector2 here = Map(layer.Owner);
    if (float.IsNaN(here.X)) return false;
    // The target's map position is floored and given a 0.01 slack. For a target at 3.7,5.2, a
    // layer at 3,5 counts as in front, but one at 2.5,5 does not.
    return here.X > (float)Math.Floor(at.X) - 0.01f && here.Y > (float)Math.Floor(at.Y) - 0.01f;
  }

  /// <summary>Grows a target towards one more layer of its own.</summary>
  static void Grow(Target t, Layer layer, int i)
  {
    // Last is updated even for layers that are not part of the body, so it marks the target's
    // final drawn layer.
    t.Last = i;
    if (ShowCovered.NotBody(layer.Id)) return;
    Rectangle at = layer.Bounds;
    t.Bodies.Add(layer);
    // Body is the union of the body layers' bounds, and HasBody stays false until the first body
    // layer arrives.
    t.Body = t.HasBody ? Rectangle.Union(t.Body, at) : at;
    t.HasBody = true;
  }

  /// <summary>Begins a world batch clipped to the scissor rectangle.</summary>
  static void WorldBatch(DepthStencilState depth)
  {
    WorldBatch(depth, BlendState.AlphaBlend);
  }
  static void WorldBatch(DepthStencilState depth, BlendState blend)
  {
    // The Clipped rasterizer keeps drawing inside the scissor rectangle that Into sets to the
    // picture's size.
    pass.BeginWorldBatch(passContext, SpriteSortMode.Deferred, blend,
      SamplerState.PointClamp, depth, Clipped);
  }

  const int MaxRadius = 1024;
  const int MinOverlap = 1;
  /// <summary>
  /// CullNone keeps sprites from being dropped whatever their winding.
  /// </summary>
  static readonly RasterizerState Clipped = new RasterizerState { ScissorTestEnable = true, CullMode = CullMode.None };
  /// <summary>
  /// Keeps the destination scaled by the source alpha (dest = dest × srcAlpha), so drawing the
  /// round over the mask weakens it away from the middle.
  /// </summary>
  static readonly BlendState Multiply = new BlendState
  {
    ColorSourceBlend = Blend.Zero, ColorDestinationBlend = Blend.SourceAlpha,
    AlphaSourceBlend = Blend.Zero, AlphaDestinationBlend = Blend.SourceAlpha
  };
  /// <summary>
  /// dest = dest × (1 − srcAlpha): wherever the mask is solid, the front picture is cleared to
  /// transparent.
  /// </summary>
  static readonly BlendState Cut = new BlendState
  {
    ColorSourceBlend = Blend.Zero, ColorDestinationBlend = Blend.InverseSourceAlpha,
    AlphaSourceBlend = Blend.Zero, AlphaDestinationBlend = Blend.InverseSourceAlpha
  };
  /// <summary>
  /// dest = dest × srcAlpha, used to keep the behind picture only where the mask has alpha.
  /// </summary>
  static readonly BlendState ByAlpha = new BlendState
  {
    ColorSourceBlend = Blend.Zero, ColorDestinationBlend = Blend.SourceAlpha,
    AlphaSourceBlend = Blend.Zero, AlphaDestinationBlend = Blend.SourceAlpha
  };
  static bool NearHole(Rectangle pixels)
  {
    foreach (LastHole h in lastHoles)
    {
      Rectangle c = h.Circle;
      // The circle is widened by half its width on each side and by a quarter of its height above
      // and below. For example, 100x80 becomes 200x120 around the same middle, so floors a little
      // outside the hole still count.
      c.Inflate(c.Width / 2, c.Height / 4);
      if (c.Intersects(pixels)) return true;
    }
    return false;
  }
  internal static void Tile(LayerRoute route)
  {
    // The flag is cleared on first use, so only one tile after a marked floor is rerouted.
    if (!split || !floorJustDrawn) return;
    floorJustDrawn = false;
    route.Hide();
    // Like the floor it follows, the tile is hidden from the main picture and drawn into the
    // picture under the front.
    route.AlsoInto(front.Below);
  }

  internal static void Draw(Layer layer, LayerRoute route)
  {
    bool drawable = layer.Drawable;
    Rectangle placed = drawable ? layer.Bounds : Rectangle.Empty;

    // Coverage is checked only for drawable, shaderless layers that are not part of the open
    // target, and never during a save screenshot pass.
    if (!capturePass && drawable && Targets.Count > 0 &&
        (open == null || open.Owner != layer.Owner) && layer.ShaderName == null)
    {
      bool standing = false, standingKnown = false;
      foreach (Target t in Targets)
      {
        if (t == open || !t.HasBody || !t.Body.Intersects(placed)) continue;
        // Standing is worked out lazily, only once some target's body overlaps this layer. A layer
        // that does not stand stops the loop for every target.
        if (!standingKnown) { standing = Standing(layer); standingKnown = true; }
        if (!standing) break;
        // The overlap threshold is MinOverlap. A target may be marked covered several times, and
        // the set keeps it once.
        if (OverBody(t, layer) >= MinOverlap) coveredNow.Add(Who(t.Owner));
      }
    }

    // Make the split asked for in Layer: from here on what is drawn is kept in After.
    if (splitNow)
    {
      splitNow = false;
      // SplitHere returns null when no front picture could be made; then split stays false and
      // nothing is recorded.
      front = route.SplitHere();
      split = front != null;
      // The post-increment logs only the first successful split of the session.
      if (split && loggedSplit++ == 0)
        WallVisionMod.Note("keyhole: front picture " + ScreenRect.Width + "x" + ScreenRect.Height);
    }
    if (!split) return;

    Rectangle pixels = Interface.ToPixels(placed);
    // Inflated by 2 pixels, so the circle tests in CutHoles catch layers that only touch its edge.
    pixels.Inflate(2, 2);
    bool flat = drawable && ShowCovered.Flat(layer);
    // Kind 0 is undrawable, 1 is flat, 2 is standing scenery and 3 is anything else; CutHoles
    // skips 0 and 1.
    byte kind = !drawable ? (byte)0 : flat ? (byte)1 : Standing(layer) ? (byte)2 : (byte)3;
    After.Add(new Drawn { Layer = layer, Placed = placed, Pixels = pixels, Kind = kind,
      Index = index - 1, Tint = drawable ? layer.Tint : (Color?)null });

    // A shaderless floor near last pass's hole is hidden from the main picture and drawn under the
    // front. It is also drawn into the front with Cut, which erases the front where the floor
    // lies.
    floorJustDrawn = flat && layer.ShaderName == null && NearHole(pixels);
    if (floorJustDrawn) { route.Hide(); route.AlsoInto(front.Below); route.AlsoInto(front, Cut); }
  }

  /// <summary>Draws the layer again with its tint, white if it has none.</summary>
  static void Again(Layer layer, DrawContext context) { layer.Draw(context, layer.Tint ?? Color.White); }

  // =================================================================
  //  Cutting the picture up
  // =================================================================

  /// <summary>Ends the pass: swaps what was found covered, steps the fades and cuts the holes.</summary>
  internal static void Done()
  {
    open = null;
    // A save screenshot pass keeps what the fades held.
    if (capturePass) { Reset(); return; }
    // After the swap, covered holds this pass's findings, and the emptied set is reused for the
    // next pass.
    HashSet<object> now = covered; covered = coveredNow; coveredNow = now;
    coveredNow.Clear();
    double t = clock.Elapsed.TotalSeconds;
    // Capped, so a long pause between passes does not jump the fade.
    step = (float)Math.Max(0, Math.Min(0.1, t - lastDone)) / FadeSeconds;
    lastDone = t;
    // When no split was made, CutHoles does not run and strengthNow stays empty, so every fade
    // reads 0 next pass.
    try { if (split) CutHoles(); }
    // On failure, end any batch left open and forget the drawing target.
    catch { try { if (batch != null) batch.End(); } catch {} try { passContext.EndBatch(); } catch {} intoTarget = null; throw; }
    finally { Dictionary<object, float> kept = strength; strength = strengthNow; strengthNow = kept; strengthNow.Clear();
      List<LastHole> keptHoles = lastHoles; lastHoles = holesNow; holesNow = keptHoles; holesNow.Clear();
      Reset(); }
  }

  static int loggedSplit;
  static long debugLast;
  static bool debugNow;

  /// <summary>Whether the keyhole pictures were dumped already; they are dumped once a session, when asked for and
  /// the game has run 30 seconds.</summary>
  static bool dumped;
  /// <summary>
  /// Dumping needs the setting on, a first time, and 30 seconds since this class was first used.
  /// </summary>
  static bool DumpNow { get { return CoveredSettings.KeyholeDumps && !dumped && DebugClock.ElapsedMilliseconds > 30000; } }
  static readonly Stopwatch DebugClock = Stopwatch.StartNew();

  /// <summary>Saves a picture for debugging, and notes when that failed.</summary>
  static void Dump(string name, Texture2D t, Rectangle? part = null)
  {
    string file = WorldDraw.SavePicture(WallVisionMod.Self, t, "keyhole-" + name, part);
    // A null file name marks a failed save, and only the failure is noted.
    if (file == null) WallVisionMod.Note("dump " + name + " failed (UnderRailWorks.log says why)");
  }

  /// <summary>Where a target's keyhole is worked out: the part of the screen its round covers, cut to the screen.</summary>
  /// <param name="round">The square on screen, in pixels, that the hole's round is drawn over.</param>
  static Rectangle Circle(Target t, out Rectangle round)
  {
    Rectangle body = Interface.ToPixels(t.Body);
    // About the character's height across at a keyhole size of 100 %, and never wider than
    // MaxRadius allows.
    int radius = Math.Min(MaxRadius, body.Height * CoveredSettings.KeyholeSize / 200);
    Point middle = body.Center;
    round = new Rectangle(middle.X - radius, middle.Y - radius, 2 * radius, 2 * radius);
    // A target off screen gets an empty rectangle, and so no hole.
    return Rectangle.Intersect(round, ScreenRect);
  }

  /// <summary>Cuts the keyholes out of the front's picture, leaves what is behind drawn in them, and says what went in getting there.</summary>
  static void CutHoles()
  {
    // Debug notes are written at most once every 5 seconds, and they cover a whole CutHoles call.
    debugNow = CoveredSettings.KeyholeDebug && DebugClock.ElapsedMilliseconds - debugLast > 5000;
    if (debugNow) debugLast = DebugClock.ElapsedMilliseconds;
    bool trace = WorldDraw.Tracing;

    bool dump = DumpNow && Targets.Count > 0;
    if (dump) Dump("1-front-before", front.Target);

    GraphicsDevice g = G;
    // The batch is rebuilt only when the device changes.
    if (batch == null || batch.GraphicsDevice != g) batch = new SpriteBatch(g);

    // Targets are sorted so their holes are cut in the order they were drawn.
    Targets.Sort((a, b) => a.Last.CompareTo(b.Last));

    foreach (Target t in Targets)
    {
      if (!t.HasBody) continue;

      Rectangle round; Rectangle circle = Circle(t, out round);
      // Circle's result has to have a size greater than zero, or the target gets no hole.
      if (circle.Width <= 0 || circle.Height <= 0) continue;

      Vector2 at = Map(t.Owner);

      // The cover is every standing layer of someone else drawn over the
      // target, the rest is everything else in the circle, both in the order
      // they were drawn.
      List<Layer> cover = new List<Layer>();
      List<Drawn> rest = new List<Drawn>();
      bool any = false;

      foreach (Drawn d in After)
      {
        if (d.Kind == 0 /* not drawable */ || d.Kind == 1 /* flat */) continue;
        if (!d.Pixels.Intersects(circle)) continue;

        bool after = d.Index > t.Last;
        // A layer covers the target if it is someone else's standing scenery drawn after the
        // target, or drawn earlier but standing in front of it on the map.
        bool over = d.Kind == 2 /* standing scenery */ && d.Layer.Owner != t.Owner &&
          (after || InFront(d.Layer, d.Pixels, circle, at));
        // The body overlap is measured only for covering layers drawn after the target whose
        // bounds meet its body; -1 marks that it was not measured.
        int blocked = over && after && d.Placed.Intersects(t.Body) ? OverBody(t, d.Layer) : -1;
        if (over)
        {
          cover.Add(d.Layer);
          // Only a cover layer that actually overlaps the body makes the hole fade in. Cover that
          // merely lies in the circle is still cut away while the hole shows.
          if (blocked >= MinOverlap) any = true;
        }
        else rest.Add(d);

        if (trace)
          WorldDraw.Trace(WallVisionMod.Self, "keyhole (target's last layer " + t.Last + "): layer " + d.Index + " " +
            (over ? "CUT" : "kept") + " (" + (d.Kind == 2 ? "standing scenery" : "kind " + d.Kind) +
            (after ? ", after the target" : ", before the target") + ") screen " + d.Pixels.X + "," + d.Pixels.Y + " " +
            d.Pixels.Width + "x" + d.Pixels.Height + (blocked >= 0 ? ", over its body " + blocked : string.Empty));
        if (debugNow)
        {
          Vector2 m = Map(d.Layer.Owner);
          string tex = d.Layer.SpriteKind;
          WallVisionMod.Note("keyhole layer " + d.Index + " (target last " + t.Last + ") kind " + d.Kind + " " + (over ? "CUT" : "kept") +
            " map " + m.X.ToString("0.##") + "," + m.Y.ToString("0.##") + " (target " + at.X.ToString("0.##") + "," + at.Y.ToString("0.##") + ")" +
            " id " + (d.Layer.Id ?? "-") + " tex " + tex + " px " + d.Pixels +
            " entity " + (d.Layer.Entity.IsNull ? "-" : d.Layer.Entity.Key.GetType().Name) +
            (d.Layer.Owner == t.Owner ? " (target's own)" : string.Empty) +
            (blocked >= 0 ? " over body " + blocked : string.Empty));
        }
      }

      if (debugNow) WallVisionMod.Note("keyhole circle " + circle + " cover " + cover.Count + " rest " + rest.Count);

      // Fade in while something covers the body, out while nothing does.
      float now = Math.Max(0f, Math.Min(1f, Strength(t.Owner) + (any ? step : -step)));
      // A target whose hole has faded out gets no strength entry and no LastHole, and nothing is
      // cut for it.
      if (now <= 0f) continue;
      strengthNow[Who(t.Owner)] = now;

      // Where this hole was, for the next pass.
      holesNow.Add(new LastHole { Circle = circle, Map = at });

      // CutHole reads holeAlpha to scale the round, so the whole hole fades with the target's
      // strength.
      holeAlpha = now;
      CutHole(g, rest, cover, round, circle);

      if (dump)
      {
        // Only the top-left circle-sized part of the mask and behind pictures is saved, because
        // Sized may return a larger picture.
        Dump("2-mask", mask, new Rectangle(0, 0, circle.Width, circle.Height));
        Dump("3-behind", behind, new Rectangle(0, 0, circle.Width, circle.Height));
        Dump("4-front-after", front.Target, circle);
        WallVisionMod.Note("dumped keyhole pictures, circle " + circle);
        dumped = true;
      }

      // Holes records the round's screen area for each hole cut this pass.
      Holes.Add(round);
    }

    // CutHole leaves the front picture bound, so nothing is being drawn into a keyhole picture any
    // more.
    intoTarget = null;
  }

  // =================================================================
  //  Cutting one round picture out of the other
  // =================================================================
  //  The pictures and the batch kept from one pass to the next.
  static RenderTarget2D behind;
  static RenderTarget2D mask;
  static SpriteBatch batch;
  static Texture2D hole;

  /// <summary>Lets the keyhole let go of its pictures, all of them at the session's end and only the unneeded ones while it holds.</summary>
  internal static void Release(bool all)
  {
    // Nothing is let go while a split pass is in progress.
    if (split) return;

    // Only the dispose depends on the null check; the field is always cleared.
    if (behind != null) behind.Dispose(); behind = null;
    if (mask != null) mask.Dispose(); mask = null;

    // Everything, when all is asked for.
    if (all)
    {
      if (batch != null) batch.Dispose(); batch = null;
      // Setting holeStrength to -1 makes Hole rebuild the round on its next use.
      if (hole != null) hole.Dispose(); hole = null; holeStrength = -1;
      if (erase != null) erase.Dispose(); erase = null;
      // Clearing covered, strength and lastHoles starts every fade and split reason from nothing.
      covered.Clear();
      strength.Clear();
      lastHoles.Clear();
    }
  }

  static void Reset()
  {
    split = false;
    splitNow = false;
    front = null;
    intoTarget = null;
    open = null;
    Targets.Clear();
    After.Clear();
    // The empty WorldView and DrawContext make passContext.IsNull true, so Into(InterfacePlace)
    // does nothing until the next Start.
    pass = new WorldView();
    passContext = new DrawContext();
  }
  internal static void Abort() { intoTarget = null; Reset(); }

  /// <summary>Where a hole was cut, on screen and on the map.</summary>
  struct LastHole { public Rectangle Circle; public Vector2 Map; }
  static List<LastHole> lastHoles = new List<LastHole>();
  static List<LastHole> holesNow = new List<LastHole>();

  /// <summary>The screen areas of the bodies' rounds cut this pass.</summary>
  internal static readonly List<Rectangle> Holes = new List<Rectangle>();

  /// <summary>Draws into a picture that stands for an area of the screen, with the scissor set to the area's size.</summary>
  static void Into(RenderTarget2D t, Rectangle area)
  {
    GraphicsDevice g = G;
    // Textures[0] is unbound before switching targets, so the picture that is about to become the
    // render target is not still set as a texture.
    g.Textures[0] = null;
    g.SetRenderTarget(t);
    // The picture's top-left stands for the area's top-left on screen, so the scissor starts at
    // 0,0 with the area's size.
    g.ScissorRectangle = new Rectangle(0, 0, area.Width, area.Height);
    intoTarget = t;
    intoAt = new Vector2(area.X, area.Y);
  }

  /// <param name="circle">Which part of the screen the keyhole is worked out inside, in screen pixels.</param>
  /// <param name="round">The part of the screen the hole's round is drawn over, in screen pixels.</param>
  /// <param name="cover">What is drawn over the target, in the order it was drawn.</param>
  /// <param name="rest">Everything else drawn in the circle since the split, in the order it was drawn.</param>
  /// <summary>Cuts one hole into the front picture and draws what is behind the cover into it.</summary>
  static void CutHole(GraphicsDevice g, List<Drawn> rest, List<Layer> cover,
    Rectangle round, Rectangle circle)
  {
    // Both pictures may be larger than the circle, and only the top-left circle-sized part is
    // used.
    behind = Sized(g, behind, circle.Width, circle.Height, true);
    mask = Sized(g, mask, circle.Width, circle.Height, true);

    Rectangle all = new Rectangle(0, 0, circle.Width, circle.Height);
    // The round's position inside the circle picture. For example, a round at 110,60 inside a
    // circle at 100,50 lands at 10,10.
    Rectangle part = new Rectangle(round.X - circle.X, round.Y - circle.Y, round.Width, round.Height);

    // What is behind: the rest drawn again, each with the tint it was drawn with.
    Into(behind, circle);
    g.Clear(Color.Transparent);
    if (rest.Count > 0) {
    WorldBatch(DepthStencilState.Default);
    foreach (Drawn d in rest)
    {
      Color? keep = d.Layer.Tint;
      // The tint recorded at draw time is applied for the redraw, and the finally block restores
      // the current tint even if drawing throws.
      d.Layer.SetTint(d.Tint);
      try
      {
        if (d.Layer.IsPlainSprite) d.Layer.DrawAsGame(passContext, pass); else Again(d.Layer, passContext);
      }
      finally { d.Layer.SetTint(keep); }
    }
    passContext.EndBatch();
    }

    // The mask: the cover's silhouettes, laid down four times.
    Into(mask, circle);
    g.Clear(Color.Transparent);
    // The silhouettes are kept inside the round, because the round drawn over the mask below
    // weakens only the pixels it covers.
    g.ScissorRectangle = Rectangle.Intersect(part, all);
    WorldBatch(DepthStencilState.None);
    // Silhouettes are alpha-blended four times, so an edge alpha a builds up to 1 − (1 − a)^4. For
    // example, 0.5 becomes about 0.94, which makes the mask nearly solid.
    for (int k = 0; k < 4; k++)
      foreach (Layer c in cover) ShowCovered.Silhouette(passContext, c);
    passContext.EndBatch();

    // The scissor is widened to the whole circle picture for the batch draws that follow.
    g.ScissorRectangle = all;

    // The mask kept only where the hole's round is.
    batch.Begin(SpriteSortMode.Immediate, Multiply, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone);
    // Each mask pixel is multiplied by the round's alpha times holeAlpha. With 80 transparency and
    // holeAlpha 0.5, a solid mask in the middle becomes 0.4, fading to 0 at the round's edge.
    batch.Draw(Hole(g), part, Color.White * holeAlpha);
    batch.End();

    // What is behind, kept only where the mask is.
    Into(behind, circle);
    batch.Begin(SpriteSortMode.Immediate, ByAlpha, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
    // The source rectangle is the same circle-sized corner, so mask and behind line up pixel for
    // pixel.
    batch.Draw(mask, all, all, Color.White);
    batch.End();

    // The mask cut out of the front picture, and what is behind added in its place.
    g.Textures[0] = null;
    // The front picture covers the whole screen, so the circle is drawn at its screen position.
    g.SetRenderTarget(front.Target); g.ScissorRectangle = new Rectangle(0, 0, front.Target.Width, front.Target.Height);
    intoTarget = null;
    batch.Begin(SpriteSortMode.Immediate, Cut, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
    // The front is cut by the mask alpha. Where the mask is 0.4, 60% of the front remains.
    batch.Draw(mask, circle, all, Color.White);
    batch.End();

    batch.Begin(SpriteSortMode.Immediate, BlendState.Additive, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
    // With additive blending, the behind picture, already weighted by the mask, fills the gap the
    // cut made, so the two weights add up to the full pixel.
    batch.Draw(behind, circle, all, Color.White);
    batch.End();
  }

  static float holeAlpha = 1f;
  static int holeStrength = -1;

  // =================================================================
  //  The pictures these are kept in
  // =================================================================

  /// <summary>A render target of the size asked for (or at least that size), reused while it fits.</summary>
  static RenderTarget2D Sized(GraphicsDevice g, RenderTarget2D t, int w, int h, bool atLeast)
  {
    // With atLeast, a larger picture is reused as it is. Without it, the size must match exactly;
    // otherwise the old picture is disposed and a new one is made.
    if (t != null && !t.IsDisposed && (atLeast ? t.Width >= w && t.Height >= h : t.Width == w && t.Height == h)) return t;
    if (t != null) t.Dispose();
    // PreserveContents keeps a picture's pixels when another target is bound, which CutHole needs
    // when it returns to behind.
    return new RenderTarget2D(g, w, h, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
  }

  /// <summary>The hole's round, its strength taken from the keyhole transparency setting.</summary>
  static Texture2D Hole(GraphicsDevice g)
  {
    int alpha = CoveredSettings.KeyholeTransparency;
    // The round is rebuilt only when the transparency setting changes.
    if (hole != null && !hole.IsDisposed && holeStrength == alpha) return hole;
    if (hole != null) hole.Dispose();
    float see = alpha / 100f;
    // For example, a setting of 80 gives 0.8 across the flat middle, easing down to 0 at the rim.
    hole = Round(g, t => see * (1 - t));
    holeStrength = alpha;
    return hole;
  }

  /// <summary>The shape being cut out of the picture: the same round, with nothing in its middle.</summary>
  static Texture2D erase;
  internal static Texture2D Erase(GraphicsDevice g)
  {
    if (erase != null && !erase.IsDisposed) return erase;
    // This round is the inverse shape: 0 across the middle, rising to 1 at the rim and in the
    // corners.
    erase = Round(g, t => t);
    return erase;
  }

  /// <summary>A 128x128 round, each pixel the value given for its eased distance from the middle.</summary>
  static Texture2D Round(GraphicsDevice g, Func<float, float> value)
  {
    const int size = 128;
    Color[] pixels = new Color[size * size];
    for (int y = 0; y < size; y++)
      for (int x = 0; x < size; x++)
      {
        // Flat out to 0.55 of the radius, then rising to 1 at the edge.
        const float plateau = 0.55f;
        // The pixel's middle is mapped from 0 to 127 into −1 to 1, so the distance from the centre
        // is 1 at the inscribed circle's edge.
        float u = (x + 0.5f) / size * 2 - 1, v = (y + 0.5f) / size * 2 - 1;
        // For example, a distance of 0.775 gives (0.775 − 0.55) / 0.45 = 0.5. Distances of 0.55 or
        // less give 0, and distances of 1 or more give 1.
        float t = Math.Max(0, Math.Min(1, ((float)Math.Sqrt(u * u + v * v) - plateau) / (1 - plateau)));
        // Eased, so there is no hard edge where it starts or stops.
        t = t * t * (3 - 2 * t);
        float weight = value(t);
        // All four channels get the same value, so the colour is premultiplied by the weight.
        pixels[y * size + x] = new Color(weight, weight, weight, weight);
      }
    Texture2D texture = new Texture2D(g, size, size);
    texture.SetData(pixels);
    return texture;
  }

  /// <summary>A layer set shown with the keyhole, and the body its layers make up.</summary>
  sealed class Target
  {
    public LayerSet Owner;
    /// <summary>
    /// Only the body layers are kept here, for OverBody; layers whose id is marked as not a body
    /// are left out.
    /// </summary>
    public readonly List<Layer> Bodies = new List<Layer>();
    public Rectangle Body; public bool HasBody;

    /// <summary>The index of the last layer drawn for this target.</summary>
    public int Last;
  }

  /// <summary>One of the layers drawn since the split, what it is and in what state, so it can be drawn
  /// again when the picture is put together.</summary>
  sealed class Drawn
  {
    /// <summary>
    /// The layer is kept so it can be drawn again into the behind picture.
    /// </summary>
    public Layer Layer;
    public Rectangle Placed;
    /// <summary>
    /// Pixels is the screen rectangle after inflating by 2, used for circle tests; Placed stays in
    /// layer space, to compare with a target's Body.
    /// </summary>
    public Rectangle Pixels;
    public byte Kind; // 0 not drawable, 1 flat, 2 standing, 3 other
    /// <summary>
    /// The layer's ordinal in the pass, compared with Target.Last to tell before from after.
    /// </summary>
    public int Index;
    public Color? Tint;
  }
}
