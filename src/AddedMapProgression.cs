using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace EclipseAllMaps
{
    static class AddedMapProgression
    {
        const string VoidLocus = "voidstage";
        const string ConduitCanyon = "conduitcanyon";
        // The stage whose destinations Void Locus leads on to.
        const string VoidLocusLeadsOnLike = "skymeadow";
        const string PrimordialTeleporterAddress = "RoR2/Base/Teleporters/iscLunarTeleporter.asset";
        static SpawnCard primordialTeleporter;

        internal static void Init()
        {
            // With its teleporter, Void Locus places no Deep Void Signals.
            On.RoR2.VoidStageMissionController.Start += (orig, self) =>
            {
                // The battery count is cleared before Start so no signals are placed.
                if (NetworkServer.active && VoidLocusGetsTeleporter()) self.batteryCount = 0;
                orig(self);
            };
            // Place a Primordial Teleporter on Void Locus instead.
            On.RoR2.SceneDirector.Start += (orig, self) =>
            {
                if (NetworkServer.active && VoidLocusGetsTeleporter())
                {
                    // Loaded once and cached for later stages.
                    primordialTeleporter ??= Addressables.LoadAssetAsync<SpawnCard>(PrimordialTeleporterAddress).WaitForCompletion();
                    // Set before the original Start so the director places this card as the
                    // teleporter.
                    self.teleporterSpawnCard = primordialTeleporter;
                    Log.Info("Void Locus: no Deep Void Signals; placing a Primordial Teleporter.");
                }
                orig(self);
            };
            // From Void Locus, the next stage is picked from Sky Meadow's destinations.
            On.RoR2.Run.PickNextStageSceneFromCurrentSceneDestinations += (orig, self) =>
            {
                if (!VoidLocusGetsTeleporter()) { orig(self); return; }
                // Sky Meadow's destinations stand in for Void Locus's own, filtered by what the
                // run can pick.
                WeightedSelection<SceneDef> normalDestinations = new(8);
                SceneCatalog.FindSceneDef(VoidLocusLeadsOnLike).AddDestinationsToWeightedSelection(normalDestinations, self.CanPickStage);
                self.PickNextStageScene(normalDestinations);
            };
            // Conduit Canyon's teleporter leads to the run's next stage instead of the Alloyed path.
            On.RoR2.TeleporterInteraction.Start += (orig, self) =>
            {
                // The original runs first so the exit controller exists and is overwritten after
                // its own setup.
                orig(self);
                if (NetworkServer.active && ModSettings.ConduitCanyonToStage5.Value && IsChanged(ConduitCanyon))
                {
                    self.sceneExitController.useRunNextStageScene = true;
                    Log.Info($"Conduit Canyon: the teleporter leads to {Run.instance.nextStageScene?.cachedName} instead of the Alloyed path.");
                }
            };
        }

        // The run's next stage, picked as its first is: among the stage 1 maps it can pick, through
        // its own pick, so the map switches and the pool's rules apply.
        internal static void PickStageOne(Run run)
        {
            WeightedSelection<SceneDef> stageOne = new(8);
            foreach (SceneDef sceneDef in SceneCatalog.allSceneDefs)
            {
                if (sceneDef.stageOrder == 1 && run.CanPickStage(sceneDef)) stageOne.AddChoice(sceneDef, 1f);
            }
            run.PickNextStageScene(stageOne);
        }

        /// <summary>
        /// Matches the exact cached name, so a looped variant of the scene does not count here.
        /// </summary>
        static bool IsChanged(string sceneName) => AddedMaps.InPlay() is not null && SceneCatalog.mostRecentSceneDef.cachedName == sceneName;
        static bool VoidLocusGetsTeleporter() => ModSettings.VoidLocusTeleporter.Value && IsChanged(VoidLocus);
    }
}
