using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EclipseAllMaps {
    // The Eclipse stage pool: the added maps join the choices the next stage is rolled from, and the Bazaar's
    // Lunar Seers are kept in line with that pool while they are set up.
    internal static class EclipseStagePool {
        // What an added map's entry in the stage rotation weighs next to a usual map of that stage:
        // 1 is as likely, 2 twice, 0.5 half.
        private static float AddedMapWeight => ModSettings.AddedMapChance.Value;

        internal static void Init() {
            // The pool is rewritten before orig so that the roll sees the added maps; with the mod
            // off, orig gets the choices untouched.
            On.RoR2.Run.PickNextStageScene += (orig, self, choices) => {
                if (IsActive(self)) ApplyMapSettings(self, choices);
                orig(self, choices);
            };
            // Every change made for the seers is queued in undo and reverted in finally, so the
            // scene defs and overrides are back as they were even when orig throws.
            On.RoR2.BazaarController.SetUpSeerStations += (orig, self) => {
                var run = Run.instance;
                if (!ModSettings.AppliesTo(run)) {
                    orig(self);
                    return;
                }
                var undo = new List<Action>();
                try {
                    // Runs whenever the mod applies, even with AddAllMaps off, so that a next
                    // scene reached from an added map is still filed under its own stage.
                    RefileStageOrders(run, undo);
                    if (IsActive(run)) {
                        FilterLeftOutMapsOutOfBazaar(run, self, undo);
                    }
                    orig(self);
                } finally {
                    // Undone in reverse so that overlapping overrides restore in order.
                    for (var i = undo.Count - 1; i >= 0; i--) undo[i]();
                }
            };
            // Waits for the scene catalog, since FindSceneDef has nothing to find before it is
            // ready.
            SceneCatalog.availability.CallWhenAvailable(LogAddedMaps);
        }

        internal static bool IsActive(Run run) => ModSettings.AppliesTo(run) && ModSettings.AddAllMaps.Value;

        private static void ApplyMapSettings(Run run, WeightedSelection<SceneDef> choices) {
            // Only a normal stage order is reweighted, and an empty list gives no stage to read
            // from its first choice.
            if (run.ruleBook.stageOrder != StageOrder.Normal || choices.Count == 0) return;
            // A scene override set through the console wins over the pool when no next scene is chosen yet.
            if (!run.nextStageScene) {
                if (!string.IsNullOrEmpty(RoR2.Console.instance?.FindConVar("run_scene_override")?.GetString())) return;
            }
            // Every choice is taken to share the first one's stage order.
            var stage = choices.GetChoice(0).value.stageOrder;
            var addedMaps = MapsForStage(run, stage);
            var canRoll = PoolFilter(addedMaps);
            var entries = new List<(SceneDef, float)>();
            for (var i = 0; i < choices.Count; i++) {
                var choice = choices.GetChoice(i);
                // Usual maps keep their own weight; a usual map whose setting is off, or every
                // usual map under OnlyAddedMaps with added maps present, is dropped.
                if (canRoll(choice.value)) entries.Add((choice.value, choice.weight));
            }
            foreach (var map in addedMaps) {
                // An added map already among the choices keeps its usual weight rather than being
                // added twice.
                if (!entries.Exists(entry => entry.Item1 == map)) entries.Add((map, AddedMapWeight));
            }
            if (entries.Sum(entry => entry.Item2) <= 0) {
                // Everything that could roll this stage is switched off: an empty choice list offers no scene at all,
                // so the stage keeps its usual maps instead.
                Log.Warning($"Every map that could roll on stage {stage} is switched off, so it keeps its usual maps.");
                return;
            }
            // Cleared only after the check above, so a stage where everything is switched off
            // never ends up with no choices.
            choices.Clear();
            foreach (var (sceneDef, weight) in entries) choices.AddChoice(sceneDef, weight);
            Log.Info($"Stage {stage} pool" +
                $"{(ModSettings.OnlyAddedMaps.Value && addedMaps.Count > 0 ? " (only added maps)" : "")}" +
                $": {Describe(choices)}");
        }

        // Whether a map's scene may be the next stage: OnlyAddedMaps trims a stage's usual maps out of its rotation,
        // but only when the stage has added maps to roll instead; otherwise a map rolls when its setting leaves it on.
        private static Predicate<SceneDef> PoolFilter(List<SceneDef> addedMaps) {
            // With no added maps for the stage, OnlyAddedMaps falls back to the usual settings
            // rather than leaving the stage with nothing to roll.
            return ModSettings.OnlyAddedMaps.Value && addedMaps.Count > 0
                ? (Predicate<SceneDef>)addedMaps.Contains
                : StageMaps.IsEnabled;
        }

        private static List<SceneDef> MapsForStage(Run run, int stage) {
            var maps = new List<SceneDef>();
            foreach (var map in AddedMaps.All) {
                if (!map.Enabled) continue;
                var sceneDef = SceneCatalog.FindSceneDef(map.SceneName);
                // Scenes this game build lacks, and maps filed under another stage, are skipped.
                if (!sceneDef || map.StageOf(sceneDef) != stage) continue;
                sceneDef = LoopedVariant(run, sceneDef);
                // Only scenes the run may pick join the pool.
                if (run.CanPickStage(sceneDef)) maps.Add(sceneDef);
            }
            return maps;
        }

        // After a loop, from stage 6 on, a map with a looped variant is replaced by that variant.
        private static SceneDef LoopedVariant(Run run, SceneDef sceneDef) {
            var looped = sceneDef.loopedSceneDef;
            return run.loopClearCount > 0 && run.stageClearCount > 5 && looped ? looped : sceneDef;
        }

        // Gives each added map the stage order of the stage it joins while the Bazaar sets up its seers.
        // Reversible, so nothing outside this mod sees the change.
        private static void RefileStageOrders(Run run, List<Action> undo) {
            foreach (var map in AddedMaps.All) {
                var sceneDef = SceneCatalog.FindSceneDef(map.SceneName);
                // Disabled maps are still refiled when one is the next scene, so the seers match
                // the stage it is really played at.
                if (!sceneDef || !((ModSettings.AddAllMaps.Value && map.Enabled) || sceneDef == run.nextStageScene)) continue;
                var stage = map.StageOf(sceneDef);
                var stageOrder = sceneDef.stageOrder;
                // Only maps whose stage order differs are changed, so undo holds just real
                // changes.
                if (stage == stageOrder) continue;
                sceneDef.stageOrder = stage;
                // Captures the old stage order per map; the loop variable is fresh each pass, so
                // each undo restores its own map.
                undo.Add(() => sceneDef.stageOrder = stageOrder);
            }
        }

        // The maps of the next stage that can never roll are kept off the Bazaar's Lunar Seers, both from the
        // scene list and from the seer overrides.
        private static void FilterLeftOutMapsOutOfBazaar(Run run, BazaarController bazaar, List<Action> undo) {
            if (!run.nextStageScene) return;
            var stage = run.nextStageScene.stageOrder;
            var canRoll = PoolFilter(MapsForStage(run, stage));
            var filtered = new List<string>();
            foreach (var sceneDef in SceneCatalog.allSceneDefs) {
                // Maps the game already keeps out of the Bazaar are left alone, so undo never
                // clears a flag this mod did not set.
                if (sceneDef.stageOrder != stage || sceneDef.filterOutOfBazaar || canRoll(sceneDef)) continue;
                sceneDef.filterOutOfBazaar = true;
                undo.Add(() => sceneDef.filterOutOfBazaar = false);
                filtered.Add(sceneDef.cachedName);
            }
            var overrides = bazaar.seerSceneOverrides;
            // The original array is kept and put back by undo; FindAll returns a new array.
            bazaar.seerSceneOverrides = Array.FindAll(overrides, seerOverride => canRoll(seerOverride.sceneDef));
            undo.Add(() => bazaar.seerSceneOverrides = overrides);
            if (filtered.Count > 0) Log.Info($"Bazaar seers for stage {stage} leave out: {string.Join(", ", filtered)}");
        }

        private static string Describe(WeightedSelection<SceneDef> choices) {
            var total = choices.GetTotalWeight();
            var sb = new StringBuilder();
            for (var i = 0; i < choices.Count; i++) {
                var choice = choices.GetChoice(i);
                if (i > 0) sb.Append(", ");
                // Shares of the total weight, e.g. weights 1, 1 and 2 print as 25%, 25% and 50%.
                sb.Append(choice.value.cachedName).Append(' ').Append((choice.weight / total).ToString("P0"));
            }
            return sb.ToString();
        }

        private static void LogAddedMaps() {
            foreach (var map in AddedMaps.All) {
                var sceneDef = SceneCatalog.FindSceneDef(map.SceneName);
                if (!sceneDef) {
                    // Nothing to add, but say so rather than go quiet.
                    Log.Warning($"This game build has no '{map.SceneName}' scene; it will not be added to Eclipse.");
                } else {
                    Log.Info($"{Language.GetString(sceneDef.nameToken)} ({sceneDef.cachedName}) joins Eclipse stage {map.StageOf(sceneDef)}.");
                }
            }
        }
    }
}
