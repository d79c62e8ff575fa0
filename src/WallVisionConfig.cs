/*
 * Holds the user's options and reads them back for the drawing code. Load stores a
 * WallVisionConfig in CoveredSettings.Config, and each getter reads it live. Numbers are clamped
 * into fixed ranges, and the debug level becomes two flags. The effect chosen for player, hostile
 * and other characters passes through unchanged.
 */
using System;

using UnderRailWorks;

static class CoveredSettings {
	/// <summary>
	/// Every getter below dereferences this, so none may be read before Load assigns it.
	/// </summary>
	internal static WallVisionConfig Config;
	internal static int Changes { get { return Config.Changes; } }

	internal static bool On {
		get { return Config.ShowCovered; }
	}

	internal static CoveredEffect Player {
		get { return Config.ShowCoveredPlayer; }
	}

	internal static CoveredEffect Hostile {
		get { return Config.ShowCoveredHostile; }
	}

	internal static CoveredEffect Other {
		get { return Config.ShowCoveredOther; }
	}

	internal static int FillTransparency {
		// A stored 130 reads as 100, and -5 reads as 0.
		get { return Math.Max(0, Math.Min(100, Config.ShowCoveredTransparency)); }
	}

	// 0..100 percent, translucency at the hole's centre
	internal static int KeyholeTransparency {
		get { return Math.Max(0, Math.Min(100, Config.KeyholeTransparency)); }
	}

	// percent of the default keyhole size, clamped to 25..300
	internal static int KeyholeSize {
		// A stored 10 reads as 25, and 400 reads as 300.
		get { return Math.Max(25, Math.Min(300, Config.KeyholeSize)); }
	}

	internal static bool KeyholeDebug {
		// Levels are cumulative: 1 sets only this flag, while 2 or more sets both this and
		// KeyholeDumps.
		get { return Config.KeyholeDebug >= 1; }
	}

	internal static bool KeyholeDumps {
		get { return Config.KeyholeDebug >= 2; }
	}
}

/// <summary>
/// Off is the first member, so default(CoveredEffect) is Off; the Label attributes give the options
/// text for the two fill effects.
/// </summary>
public enum CoveredEffect {
	Off,
	Keyhole,
	[Label("Line fill")]
	Lines,
	[Label("Dithered fill")]
	Dither,
	Fill,
	Outline,
}

public sealed class WallVisionConfig : ModConfig {
	/// <summary>
	/// Hidden keeps this level off the options screen; 0 means no debugging.
	/// </summary>
	[Hidden]
	[Tooltip("Debugging: 1 = log the layers in each hole every few seconds; 2 = also save the keyhole's pictures once (UnderRailWorks\\drawdumps\\WallVision-keyhole-*.png).\nworks.drawtrace shows each layer's cut decision whatever this is.")]
	public int KeyholeDebug = 0;

	[Header("Occluded Characters")]
	[Label("Show occluded characters")]
	[Tooltip("Occluded characters: characters hidden behind scenery are shown where they're hidden. 1 = on.\nFollows the game's Character Outlines option: none with \"Never\".")]
	public bool ShowCovered = true;
	/// <summary>
	/// EnabledIf ties this and the two effect options after it to the ShowCovered switch.
	/// </summary>
	[EnabledIf("ShowCovered")]
	[Label("Player")]
	[Tooltip("Effect per kind of character: off, keyhole (a see-through hole in what stands in front), lines,\ndither, fill (the covered part in the colour Tab gives them), outline.")]
	public CoveredEffect ShowCoveredPlayer = CoveredEffect.Keyhole;
	[EnabledIf("ShowCovered")]
	[Label("Hostile")]
	public CoveredEffect ShowCoveredHostile = CoveredEffect.Lines;
	[EnabledIf("ShowCovered")]
	[Label("Other")]
	public CoveredEffect ShowCoveredOther = CoveredEffect.Lines;
	/// <summary>
	/// Range and Increment shape the slider, but FillTransparency still clamps whatever value is
	/// stored.
	/// </summary>
	[EnabledIf("ShowCovered")]
	[Label("Fill transparency")]
	[Range(0, 100), Increment(5)]
	[Tooltip("How see-through the lines, dots, fill and outline are, in percent (0 = solid).")]
	public int ShowCoveredTransparency = 75;
	[EnabledIf("ShowCovered")]
	[Label("Keyhole transparency")]
	[Range(0, 100), Increment(5)]
	[Tooltip("How see-through the keyhole is at its centre, in percent.")]
	public int KeyholeTransparency = 75;
	[EnabledIf("ShowCovered")]
	[Label("Keyhole size")]
	[Range(50, 200), Increment(5)]
	[Tooltip("The keyhole's size, in percent of the default (about the character's height).")]
	public int KeyholeSize = 100;
	/// <summary>
	/// Not tied to ShowCovered: Load requests outlines and picking when this alone is true.
	/// </summary>
	[Label("Select characters behind scenery")]
	[Tooltip("Characters behind walls and other scenery can be hovered and clicked\nwithout holding Tab, as the game allows while Tab is held.\nWorks with the effects off too.")]
	public bool SelectBehindScenery = true;
}
