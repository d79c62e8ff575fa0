/*
 * Wires the mod into the game. Load keeps the log and the live instance, and puts the loaded
 * config where CoveredSettings reads it. It then registers outline and pick-through predicates,
 * which re-read the config on every call. Each world-draw stage, the interface offset and the
 * per-update tick are handed to ShowCovered or Keyhole, and Unload releases both.
 */
using UnderRailWorks;

// Occluded characters: characters hidden behind scenery are shown where they're hidden, by one of
// the effects chosen in the mod's options: keyhole, lines, dither, fill or outline.
public sealed class WallVisionMod : WorksMod {
	internal const string Name = "WallVision";

	static ModLog log;
	internal static WallVisionMod Self;      // the live instance
	/// <summary>
	/// Does nothing until Load has set the log.
	/// </summary>
	internal static void Note(string line) {
		if (log != null) { log.Info(line); }
	}

	public override void Unload() {
		try { Keyhole.Release(true); ShowCovered.Release(true); } catch { }
	}

	public override void Load() {
		log = Log; Self = this;
		// Must be set before the hooks below, whose lambdas read CoveredSettings.Config each time
		// they run.
		CoveredSettings.Config = GetConfig<WallVisionConfig>();

		// Outlines for occluded characters are requested while the effects or the picking through
		// scenery are on.
		Outlines.Request(this, () => ShowCovered.On || CoveredSettings.Config.SelectBehindScenery);
		// Picking characters behind scenery, gated by its option.
		Outlines.PickThrough(this, () => CoveredSettings.Config.SelectBehindScenery);

		WorldDraw.LayerStarting.Add(this, e => ShowCovered.Drawn(e.View, e.Context, e.Layer, e.ShaderPass));
		WorldDraw.RouteLayer.Add(this, e => ShowCovered.Route(e.Layer, e));
		WorldDraw.RouteTileExtras.Add(this, e => ShowCovered.TileRoute(e.Tile, e));
		WorldDraw.WorldDone.Add(this, e => ShowCovered.WorldDone(e.View, e.Context));
		WorldDraw.ShaderPassStarting.Add(this, e => ShowCovered.BeforePass(e.View));
		WorldDraw.ShaderPassDone.Add(this, e => ShowCovered.AfterPass(e.View, e.Context));
		WorldDraw.InterfaceOffset.Add(this, Keyhole.Into);
		// Exceptions from Tidy are discarded, so they can't escape the update handler.
		GameEvents.Update.Add(this, e => { try { ShowCovered.Tidy(); } catch { } });

		log.Info("occluded characters ready (" + (CoveredSettings.On ? "on" : "off") + ")");
	}
}
