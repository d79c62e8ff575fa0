/*
 * A stand-in for the game and its mod API (namespace UnderRailWorks), which can't be had here:
 * the mod base class, its log, its options and the hooks, with only what the mod calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Xna.Framework;

namespace UnderRailWorks {
  // A mod: the game creates it, gives it its log, calls Load, and Unload on exit.
  public abstract class WorksMod {
    public ModLog Log { get; internal set; }
    internal string Name;
    internal readonly List<ModConfig> Configs = new List<ModConfig>();

    public abstract void Load();
    public abstract void Unload();

    // The mod's options, from NAME.json in the game's folder where that file exists.
    protected T GetConfig<T>() where T : ModConfig, new() {
      T config = new T();
      config.File = Name + ".json";
      config.ReadIfChanged();
      Configs.Add(config);
      return config;
    }
  }

  public sealed class ModLog {
    readonly string name;
    internal ModLog(string name) { this.name = name; }

    public void Info(string line) { Write(name, line); }

    // To standard output and to the game's log file.
    internal static void Write(string name, string line) {
      string text = "[" + name + "] " + line;
      Console.WriteLine(text);
      File.AppendAllText("UnderRailWorks.log", text + Environment.NewLine);
    }
  }

  public abstract class ModConfig {
    static readonly JsonSerializerOptions Names = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };

    // Counts the times the game applied values, so a mod can tell a change.
    public int Changes { get; private set; }
    internal string File;
    DateTime seen;

    // Fills the public fields from the file, when it is new or changed; unknown keys are ignored.
    internal void ReadIfChanged() {
      if (!System.IO.File.Exists(File)) return;
      DateTime written = System.IO.File.GetLastWriteTimeUtc(File);
      if (written == seen) return;
      seen = written;
      using (JsonDocument doc = JsonDocument.Parse(System.IO.File.ReadAllText(File))) {
        foreach (FieldInfo field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)) {
          JsonElement value;
          if (doc.RootElement.TryGetProperty(field.Name, out value))
            field.SetValue(this, value.Deserialize(field.FieldType, Names));
        }
      }
      Changes++;
    }
  }

  // The options screen's attributes; the screen itself is not rebuilt, so they only hold their values.
  [AttributeUsage(AttributeTargets.All)]
  public sealed class LabelAttribute : Attribute {
    public readonly string Text;
    public LabelAttribute(string text) { Text = text; }
  }
  public sealed class TooltipAttribute : Attribute {
    public readonly string Text;
    public TooltipAttribute(string text) { Text = text; }
  }
  public sealed class HeaderAttribute : Attribute {
    public readonly string Text;
    public HeaderAttribute(string text) { Text = text; }
  }
  public sealed class HiddenAttribute : Attribute { }
  public sealed class EnabledIfAttribute : Attribute {
    public readonly string Field;
    public EnabledIfAttribute(string field) { Field = field; }
  }
  public sealed class RangeAttribute : Attribute {
    public readonly int Min, Max;
    public RangeAttribute(int min, int max) { Min = min; Max = max; }
  }
  public sealed class IncrementAttribute : Attribute {
    public readonly int Step;
    public IncrementAttribute(int step) { Step = step; }
  }

  // A hook: the handlers of each mod, called in the order they were added.
  public sealed class Hook<T> {
    readonly List<KeyValuePair<WorksMod, Action<T>>> handlers = new List<KeyValuePair<WorksMod, Action<T>>>();

    public void Add(WorksMod mod, Action<T> handler) {
      handlers.Add(new KeyValuePair<WorksMod, Action<T>>(mod, handler));
    }

    internal void Fire(T e) {
      foreach (KeyValuePair<WorksMod, Action<T>> h in handlers.ToArray()) h.Value(e);
    }

    internal void Remove(WorksMod mod) { handlers.RemoveAll(h => h.Key == mod); }
  }

  public static class GameEvents {
    public static readonly Hook<GameTime> Update = new Hook<GameTime>();
  }
}
