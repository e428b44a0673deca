using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HG;
using RoR2;
using UnityEngine;

namespace EclipseAllMaps
{
    /// <summary>
    /// Builds the stage list Eclipse rolls, and keeps the Bazaar seers in line
    /// with it.
    /// </summary>
    internal static class EclipseStagePool
    {
        private static float AddedMapWeight => ModSettings.AddedMapChance.Value;

        internal static void Init()
        {
            // The choices are rewritten before orig runs, so the game's own pick draws from the
            // changed list.
            On.RoR2.Run.PickNextStageScene += (orig, self, choices) =>
            {
                if (IsActive(self))
                    ApplyMapSettings(self, choices);
                orig(self, choices);
            };

            On.RoR2.BazaarController.SetUpSeerStations += (orig, self) =>
            {
                var run = Run.instance;
                if (!ModSettings.AppliesTo(run))
                {
                    orig(self);
                    return;
                }

                // Every shared catalog change made below pushes its own undo. The finally block
                // runs them in reverse, so the seers are set up against the changed data and the
                // catalog is restored even if orig throws.
                var undo = new List<Action>();
                try
                {
                    // Stage orders are refiled whenever the run qualifies, even with adding maps
                    // off. This lets the map about to load sit at its configured stage.
                    RefileStageOrders(run, undo);
                    if (IsActive(run))
                        FilterLeftOutMapsOutOfBazaar(run, self, undo);

                    orig(self);
                }
                finally
                {
                    for (int i = undo.Count - 1; i >= 0; i--)
                        undo[i]();
                }
            };

            SceneCatalog.availability.CallWhenAvailable(LogAddedMaps);
        }

        /// <summary>True when this run is Eclipse and adding maps is switched on.</summary>
        internal static bool IsActive(Run run) => ModSettings.AppliesTo(run) && ModSettings.AddAllMaps.Value;

        /// <summary>Rewrites the next-stage pick to include the added maps.</summary>
        private static void ApplyMapSettings(Run run, WeightedSelection<SceneDef> choices)
        {
            // Only replace the default next-stage pick.
            if (run.ruleBook.stageOrder != StageOrder.Normal || choices.Count == 0)
                return;

            // A stage forced through run_scene_override already has its
            // scene chosen; there is nothing to pick here.
            if (!run.nextStageScene)
            {
                var sceneOverride = RoR2.Console.instance?.FindConVar("run_scene_override")?.GetString();
                if (!string.IsNullOrEmpty(sceneOverride))
                    return;
            }

            // Let a debug start scene take the place of the first stage.
            DebugStart.ReplaceStageOne(run, choices);

            // The count was checked above, so choice 0 exists. All choices are taken to share its
            // stage order.
            int stage = choices.GetChoice(0).value.stageOrder;
            var added = MapsForStage(run, stage);
            var pool = PoolFilter(added);

            // The usual maps that may still roll keep their own weight; each
            // added map not already listed joins with the configured weight.
            var picks = new List<(SceneDef, float)>();
            for (int i = 0; i < choices.Count; i++)
            {
                var option = choices.GetChoice(i);
                if (pool(option.value))
                    picks.Add((option.value, option.weight));
            }

            // An added map that is already listed keeps its own weight rather than the configured
            // one.
            foreach (var map in added)
            {
                if (!picks.Exists(entry => entry.Item1 == map))
                    picks.Add((map, AddedMapWeight));
            }

            // Picks can be empty, or weigh zero when the configured weight is 0 and no usual map
            // passes. Either way, choices stay untouched rather than becoming unpickable.
            if (picks.Sum(entry => entry.Item2) <= 0f)
            {
                Log.Warning($"Every map that could roll on stage {stage} is switched off, " +
                            $"so it keeps its usual maps.");
                return;
            }

            choices.Clear();
            foreach (var (value, weight) in picks)
                choices.AddChoice(value, weight);

            Log.Info($"Stage {stage} pool{(ModSettings.OnlyAddedMaps.Value && added.Count > 0 ? " (only added maps)" : "")}: {Describe(choices)}");
        }

        /// <summary>Which maps may actually roll on a stage: the added maps alone, or every map that is switched on.</summary>
        private static Predicate<SceneDef> PoolFilter(List<SceneDef> addedMaps)
            => ModSettings.OnlyAddedMaps.Value && addedMaps.Count > 0
                ? addedMaps.Contains
                : StageMaps.IsEnabled;

        /// <summary>The added maps placed on a stage: switched on, present in this build, and pickable in this run.</summary>
        private static List<SceneDef> MapsForStage(Run run, int stage)
        {
            var result = new List<SceneDef>();
            foreach (var map in AddedMaps.All)
            {
                // A map that is switched off or that the game build lacks is invisible here.
                if (!map.Enabled)
                    continue;

                // The stage is read from the catalog's base def. The looped variant is only what
                // gets checked against the run.
                var baseSceneDef = SceneCatalog.FindSceneDef(map.SceneName);
                if (!baseSceneDef || map.StageOf(baseSceneDef) != stage)
                    continue;

                var sceneDef = LoopedVariant(run, baseSceneDef);
                if (run.CanPickStage(sceneDef))
                    result.Add(sceneDef);
            }
            return result;
        }

        private static SceneDef LoopedVariant(Run run, SceneDef sceneDef)
        {
            // After a loop, past the fifth cleared stage, use the map's looped
            // variant when it has one.
            var looped = sceneDef.loopedSceneDef;
            // For example, a run on its first loop with six stages cleared gets the looped
            // variant. With five stages cleared it gets the base map.
            return run.loopClearCount > 0 && run.stageClearCount > 5 && looped ? looped : sceneDef;
        }

        /// <summary>
        /// Gives each added map the stage it rolls on while the Bazaar sets up
        /// its seers; the undo list puts the original stage back.
        /// </summary>
        private static void RefileStageOrders(Run run, List<Action> undo)
        {
            foreach (var map in AddedMaps.All)
            {
                var sceneDef = SceneCatalog.FindSceneDef(map.SceneName);
                if (!sceneDef)
                    continue;

                // A map that is kept out stays at its own stage unless it is
                // the stage about to load.
                bool keptOut = !ModSettings.AddAllMaps.Value || !map.Enabled;
                // Clearing the flag on undo is valid because only maps whose flag was false get
                // here.
                if (keptOut && sceneDef != run.nextStageScene)
                    continue;

                int stage = map.StageOf(sceneDef);
                int original = sceneDef.stageOrder;
                if (stage == original)
                    continue;

                // This writes to the shared catalog SceneDef, so every change must be paired with
                // its undo.
                sceneDef.stageOrder = stage;
                undo.Add(() => sceneDef.stageOrder = original);
            }
        }

        /// <summary>
        /// Takes every map that will not roll on the next stage out of the
        /// Bazaar seers for as long as they are set up.
        /// </summary>
        private static void FilterLeftOutMapsOutOfBazaar(Run run, BazaarController bazaar, List<Action> undo)
        {
            if (!run.nextStageScene)
                return;

            int stage = run.nextStageScene.stageOrder;
            var canRoll = PoolFilter(MapsForStage(run, stage));
            var filtered = new List<string>();

            foreach (var sceneDef in SceneCatalog.allSceneDefs)
            {
                // Stage orders were already refiled, so added maps are matched at their new stage.
                // Maps already filtered are skipped, so the undo never clears a flag set
                // elsewhere.
                if (sceneDef.stageOrder != stage || sceneDef.filterOutOfBazaar || canRoll(sceneDef))
                    continue;

                sceneDef.filterOutOfBazaar = true;
                undo.Add(() => sceneDef.filterOutOfBazaar = false);
                filtered.Add(sceneDef.cachedName);
            }

            // Seer overrides for maps that cannot roll are dropped as well.
            var overrides = bazaar.seerSceneOverrides;
            // FindAll returns a new array, so the original reference is kept intact for the undo.
            bazaar.seerSceneOverrides = Array.FindAll(overrides,
                seerOverride => canRoll(seerOverride.sceneDef));
            undo.Add(() => bazaar.seerSceneOverrides = overrides);

            if (filtered.Count > 0)
                Log.Info($"Bazaar seers for stage {stage} leave out: {string.Join(", ", filtered)}");
        }

        private static string Describe(WeightedSelection<SceneDef> choices)
        {
            float total = choices.GetTotalWeight();
            var text = new StringBuilder();
            for (int i = 0; i < choices.Count; i++)
            {
                var option = choices.GetChoice(i);
                if (i > 0)
                    text.Append(", ");
                // P0 rounds to whole percents. Weights 1, 1 and 2 read 25%, 25% and 50%. The
                // caller has already ensured the total is above zero.
                text.Append($"{option.value.cachedName} {option.weight / total:P0}");
            }
            return text.ToString();
        }

        private static void LogAddedMaps()
        {
            foreach (var map in AddedMaps.All)
            {
                var sceneDef = SceneCatalog.FindSceneDef(map.SceneName);
                if (!sceneDef)
                {
                    Log.Warning($"This game build has no '{map.SceneName}' scene; it will not be added to Eclipse.");
                    continue;
                }

                Log.Info($"{Language.GetString(sceneDef.nameToken)} ({sceneDef.cachedName}) joins Eclipse stage {map.StageOf(sceneDef)}.");
            }
        }
    }
}
