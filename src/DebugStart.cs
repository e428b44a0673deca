using System.Collections.Generic;
using System.Linq;
using RoR2;

namespace EclipseAllMaps
{
    /// <summary>
    /// The Debug starts: a run that begins on stage 5 or on Prime Meridian, with every player
    /// given what it takes to get through them.
    /// </summary>
    internal static class DebugStart
    {
        private const string VoidLocus = "voidstage";
        private const string PrimeMeridian = "meridian";
        private const int StageFive = 5;

        internal static void Init()
        {
            // The host gives each player's master the items and god mode as the run first makes it.
            Run.onPlayerFirstCreatedServer += (run, player) =>
            {
                var master = player.master;
                if (!IsOn() || !EclipseStagePool.IsActive(run) || !master || !master.inventory)
                    return;

                master.inventory.GiveItemPermanent(DLC1Content.Items.AttackSpeedAndMoveSpeed, 20);
                master.inventory.GiveItemPermanent(RoR2Content.Items.Feather, 20);
                master.inventory.GiveItemPermanent(RoR2Content.Items.FocusConvergence, 10);
                master.godMode = true;
                Log.Info("Debug start: 20 Mochas, 20 Hopoo Feathers, 10 Focused Convergences and god mode.");
            };
        }

        private static bool IsOn() => ModSettings.StartAtStageFive.Value || ModSettings.StartAtPrimeMeridian.Value;

        /// <summary>
        /// Replaces the run's first pick with the debug start, and counts the stages before it as
        /// cleared.
        /// </summary>
        internal static void ReplaceStageOne(Run run, WeightedSelection<SceneDef> choices)
        {
            // Only the first pick: nothing is picked yet and no stage is cleared.
            if (run.nextStageScene || run.stageClearCount > 0)
                return;

            List<SceneDef> start;
            int stagesCleared;
            if (ModSettings.StartAtPrimeMeridian.Value)
            {
                // Stage 6, the final stage, as if the run came from stage 5.
                start = [SceneCatalog.FindSceneDef(PrimeMeridian)];
                stagesCleared = StageFive;
            }
            else if (ModSettings.StartAtStageFive.Value)
            {
                // Four stages cleared, so the stage after it is a final stage.
                start = ModSettings.OnlyAddedMaps.Value
                    ? [SceneCatalog.FindSceneDef(VoidLocus)]
                    : SceneCatalog.allSceneDefs.Where(sceneDef => sceneDef.stageOrder == StageFive).ToList();
                stagesCleared = StageFive - 1;
            }
            else
            {
                return;
            }

            start = start.FindAll(sceneDef => sceneDef && run.CanPickStage(sceneDef));
            if (start.Count == 0)
            {
                Log.Warning("The debug start has no map this run can pick, so the run starts as usual.");
                return;
            }

            choices.Clear();
            foreach (var sceneDef in start)
                choices.AddChoice(sceneDef, 1f);
            run.stageClearCount = stagesCleared;
            Log.Info($"Debug start: stage {stagesCleared + 1}, from {string.Join(", ", start.Select(sceneDef => sceneDef.cachedName))}.");
        }
    }
}
