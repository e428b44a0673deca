/*
 * Binds every setting of the mod to the BepInEx config file and records each one with a display
 * label in a menu list, in the order bound, which Menu exposes read-only. Bind runs once with the
 * plugin's config: each call appends to the menu, so a second call would list every setting twice.
 * Binding ends by removing stale keys from the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using RoR2;

namespace EclipseAllMaps {
  internal static partial class ModSettings {
    internal static ConfigEntry<bool> AddAllMaps, HalcyonShrineEveryStage, AlloyHunterBoss, OnlyAddedMaps, StartAtStageFive, StartAtPrimeMeridian;
    internal static ConfigEntry<float> AddedMapChance;
    private static readonly List<(ConfigEntryBase entry, string label)> menu = new List<(ConfigEntryBase entry, string label)>();
    internal static IEnumerable<(ConfigEntryBase entry, string label)> Menu => menu;

    internal static void Bind(ConfigFile config) {
      AddAllMaps = Bind(config, "General", "AddAllMapsToEclipse", "Add all maps to Eclipse", true,
        "The switch for the whole mod: adds Reformed Altar, Treeborn Colony, Conduit Canyon and Void Locus to the normal stage rotation of Eclipse runs, sends stage 5 to a random final stage, and applies every other change. Only the host's settings count, and a change applies from the next stage.");
      // This float setting is bound directly, since the labelled helper only makes bool entries,
      // so it is added to the menu by hand; BepInEx keeps its value within 0.1 to 5.
      AddedMapChance = config.Bind("General", "AddedMapChance", 1f,
        new ConfigDescription("How likely each added map is next to a usual map of its stage: 1 is as likely, 2 twice, 0.5 half. To keep one out, switch it off under Maps.", new AcceptableValueRange<float>(0.1f, 5f)));
      menu.Add((AddedMapChance, "Added map chance"));
      HalcyonShrineEveryStage = Bind(config, "General", "HalcyonShrineEveryStage", "Halcyon Shrine on every stage", true,
        "Halcyon Shrines can spawn on every stage, as one of its interactables with their usual cost and odds. Vanilla only has them when a stage's Seekers of the Storm content is rolled in, and never on Conduit Canyon or Void Locus. Needs Seekers of the Storm.");
      AlloyHunterBoss = Bind(config, "General", "AlloyHunterBoss", "Alloy Hunter as a normal boss", true,
        "From stage 4 on the Alloy Hunter can be the teleporter boss on any map, as likely as any one of that map's own bosses. It comes one at a time: one, plus one per Shrine of the Mountain, with the total health of a normal boss fight. Off, it only comes as one of Conduit Canyon's robot bosses. Needs the Alloyed Collective.");
      StageMaps.Bind(config);
      // Each map's switch goes into the menu under its own label, after the general settings.
      menu.AddRange(StageMaps.All.Select(map => (map.Enabled as ConfigEntryBase, map.Label)));
      // Settings bound in the other part of this partial class land in the menu between the map
      // switches and the debug settings.
      BindMore(config);
      OnlyAddedMaps = Bind(config, "Debug", "OnlyAddedMaps", "Only added maps", false,
        "Gives every other map a 0% chance on the stages that gained a map, and keeps them off the Bazaar's Lunar Seers, so an Eclipse run with every map switched on always goes stage 1 -> Reformed Altar -> Treeborn Colony -> Conduit Canyon -> Void Locus -> a final stage. For testing the added maps; leave off for normal play.");
      StartAtStageFive = Bind(config, "Debug", "StartAtStageFive", "Start at stage 5", false,
        "The run starts on a stage 5 map, and loops back to one. Every player starts with 20 Mochas, 20 Hopoo Feathers, 10 Focused Convergences and god mode. For testing the final stages; with Only added maps on, stage 5 is always Void Locus. Leave off for normal play.");
      StartAtPrimeMeridian = Bind(config, "Debug", "StartAtPrimeMeridian", "Start at Prime Meridian", false,
        "The run starts on Prime Meridian as the final stage (stage 6), as if it came from stage 5, so False Son leaves the altar that ends the run. Every player starts with 20 Mochas, 20 Hopoo Feathers, 10 Focused Convergences and god mode. For testing the end altar; needs Seekers of the Storm. Leave off for normal play.");

      // Settings this version no longer has are dropped from the config file.
      var orphans = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.NonPublic | BindingFlags.Instance)
        ?.GetValue(config) as Dictionary<ConfigDefinition, string>;
      // OrphanedEntries is a non-public property holding keys read from the file that no binding
      // claimed; if reflection finds no such property, the cleanup is skipped. It has to run after
      // every binding, or a setting bound later would lose its saved value when the file is saved.
      if (orphans != null && orphans.Count > 0) {
        Log.Info($"Dropping {orphans.Count} settings this version no longer has from the config file.");
        orphans.Clear();
        config.Save();
      }
    }

    /// <summary>
    /// Binds a bool setting and lists it in the menu with its label, returning the entry for the
    /// caller to store.
    /// </summary>
    private static ConfigEntry<bool> Bind(ConfigFile config, string section, string key, string label, bool defaultValue, string description) {
      var entry = config.Bind(section, key, defaultValue, description);
      menu.Add((entry, label));
      return entry;
    }
  }
}
