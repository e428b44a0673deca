/*
 * Holds the fixed table of scenes that get an Eclipse config switch, with each one's stage,
 * in-game name and note. Bind must run first: it creates each switch and fills the name lookup
 * that IsEnabled reads. Before Bind, the lookup is empty, so IsEnabled lets every scene through.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;

namespace EclipseAllMaps {
  // Every map this mod has a switch for, with the stage it comes in on, and whether it is on.
  internal static class StageMaps {
    // Endings for a map's note.
    const string FirstLoopOnly = " Only rolls on the first loop.";
    /// <summary>
    /// Each note ending starts with a space because StageMap.Bind appends it straight after its own
    /// sentence in the config description.
    /// </summary>
    const string AfterLoopingOnly = " Only rolls after looping.";
    const string SecondLayout = " Its second layout.";

    // Every scene with a switch, its stage, its in-game name and its note.
    internal static readonly StageMap[] All = {
      new StageMap(1, "blackbeach", "Distant Roost"),
      new StageMap(1, "blackbeach2", "Distant Roost", SecondLayout),
      new StageMap(1, "golemplains", "Titanic Plains"),
      new StageMap(1, "golemplains2", "Titanic Plains", SecondLayout),
      new StageMap(1, "snowyforest", "Siphoned Forest"),
      new StageMap(1, "lakes", "Verdant Falls", FirstLoopOnly),
      new StageMap(1, "lakesnight", "Viscous Falls", AfterLoopingOnly),
      new StageMap(1, "village", "Shattered Abodes", FirstLoopOnly),
      new StageMap(1, "villagenight", "Disturbed Impact", AfterLoopingOnly),
      new StageMap(2, "goolake", "Abandoned Aqueduct"),
      new StageMap(2, "foggyswamp", "Wetland Aspect"),
      new StageMap(2, "ancientloft", "Aphelian Sanctuary"),
      new StageMap(2, "nest", "Pretender's Precipice"),
      new StageMap(2, "lemuriantemple", "Reformed Altar", " Added by this mod, without its green Colossus portal."),
      new StageMap(3, "frozenwall", "Rallypoint Delta"),
      new StageMap(3, "wispgraveyard", "Scorched Acres"),
      new StageMap(3, "sulfurpools", "Sulfur Pools"),
      new StageMap(3, "ironalluvium", "Iron Alluvium", FirstLoopOnly),
      new StageMap(3, "ironalluvium2", "Iron Auroras", AfterLoopingOnly),
      new StageMap(3, "mire", "Tenebrous Quagmire"),
      new StageMap(3, "fungal", "Damp Caverns"),
      new StageMap(3, "habitat", "Treeborn Colony", " Added by this mod, without its green Colossus portal; Golden Dieback after looping."),
      new StageMap(4, "dampcavesimple", "Abyssal Depths"),
      new StageMap(4, "shipgraveyard", "Siren's Call"),
      new StageMap(4, "rootjungle", "Sundered Grove"),
      new StageMap(4, "repurposedcrater", "Repurposed Crater"),
      new StageMap(4, "sanctum", "Lurid Basilica"),
      new StageMap(4, "conduitcanyon", "Conduit Canyon", " Added by this mod. Its teleporter leads to stage 5 instead of the Alloyed path."),
      new StageMap(5, "skymeadow", "Sky Meadow"),
      new StageMap(5, "helminthroost", "Helminth Hatchery"),
      new StageMap(5, "voidstage", "Void Locus", " Added by this mod. Instead of Deep Void Signals it has a Primordial Teleporter, leading to Commencement (Mithrix) like Sky Meadow.")
    };

    /// <summary>
    /// Filled only by Bind, keyed by the exact scene name. It stays empty until Bind runs.
    /// </summary>
    static readonly Dictionary<string, StageMap> bySceneName = new Dictionary<string, StageMap>();

    // Writes every map's switch to Eclipse config.
    internal static void Bind(ConfigFile config) {
      foreach (StageMap map in All) {
        map.Bind(config);
        // Assigning by index means a repeated scene name keeps the later map instead of throwing,
        // as Add would.
        bySceneName[map.SceneName] = map;
      }
    }

    // Whether a scene is being allowed in, by config. Anything this table does not list is left alone.
    internal static bool IsEnabled(SceneDef sceneDef) {
      // A null or destroyed SceneDef fails Unity's object check and returns false, so an unknown
      // scene is treated as not allowed rather than left alone.
      return sceneDef && IsEnabled(sceneDef.cachedName);
    }

    internal static bool IsEnabled(string sceneName) {
      // Scenes not in the table pass. For example, "lemuriantemple" with its switch off is found
      // and returns false, while any name missing from the table returns true without reading a
      // switch.
      return !bySceneName.TryGetValue(sceneName, out StageMap map) || map.Enabled.Value;
    }
  }
}
