/*
 * Closes and opens portals while the eclipse stage pool is active, with each part switched by its
 * own setting. On the server, Colossus portal spawners that should stay closed get a negative
 * spawn chance before they start, and Gilded Coast's storm-tier check reports false. Spawners for
 * the Solutional Haunt portal, and for Conduit Canyon's portal while that map is disabled, have
 * each spawn request turned off. When the frog's pet count reaches its maximum, portals to Prime
 * Meridian and Neural Sanctum are placed near it. Each portal opens only if its stage can be
 * picked and its boss flag is unset.
 */
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace EclipseAllMaps
{
    static class AlternatePathPortals
    {
        const string PrimeMeridian = "meridian";
        const string NeuralSanctum = "solusweb";
        const string ConduitCanyon = "conduitcanyon";

        // The green Colossus portal.
        const string ColossusPortalCard = "iscColossusPortal";
        const string ColossusPortalAddress = "RoR2/DLC2/iscColossusPortal.asset";

        // The blue alternate-path portals.
        const string SolutionalHauntPortalCard = "iscHardwareProgPortal_Haunt";
        const string ConduitCanyonPortalCard = "iscHardwareProgPortal";

        const string NeuralSanctumPortalAddress = "RoR2/DLC3/SolusWebPortal.prefab";
        const string FalseSonBeatenFlag = "FalseSonBossComplete";
        const string SolusHeartBeatenFlag = "SolusHeartBeaten";

        /// <summary>
        /// The card is built on first use and reused for every later Neural Sanctum portal.
        /// </summary>
        static InteractableSpawnCard neuralSanctumPortalCard;

        internal static void Init()
        {
            // Teleporters and Halcyon Shrines can drop the Colossus portal; close it where it does not belong.
            On.RoR2.PortalSpawner.Start += (orig, self) =>
            {
                // The Colossus portal is recognised by its card's name, so a spawner with no card
                // is left alone.
                if (NetworkServer.active
                    && self.portalSpawnCard && self.portalSpawnCard.name == ColossusPortalCard
                    && ModSettings.NoColossusPortals.Value && IsClosedColossusPortal(self, out string source))
                {
                    // The chance is set before the original Start runs, so that Start sees the
                    // negative value.
                    self.spawnChance = -1f;
                    Log.Info($"{SceneCatalog.mostRecentSceneDef.cachedName}: no green Colossus portal from the {source}.");
                }
                orig(self);
            };
            // Gilded Coast opens no Colossus portal while the eclipse pool is in play.
            On.EntityStates.Missions.Goldshores.Exit.IsValidStormTier += (orig, self) =>
            {
                // Returning false here skips the original storm-tier check entirely.
                if (ModSettings.NoColossusPortals.Value && EclipseStagePool.IsActive(Run.instance))
                {
                    Log.Info("Gilded Coast: no green Colossus portal.");
                    return false;
                }
                return orig(self);
            };

            // Keep closed alternate-path portals from spawning.
            On.RoR2.PortalSpawner.OnWillSpawnUpdated += (orig, self, newValue) =>
            {
                // Only a request to spawn is overridden; a false value passes through unchanged.
                if (newValue && NetworkServer.active && IsClosedAlloyedPortal(self))
                {
                    newValue = false;
                    Log.Info($"{SceneCatalog.mostRecentSceneDef.cachedName}: no portal down the Alloyed path ({self.PortalSpawnCard.name}).");
                }
                orig(self, newValue);
            };

            // Once the frog has been petted in full, open portals to Prime Meridian and Neural Sanctum.
            On.RoR2.FrogController.Pet += (orig, self, interactor) =>
            {
                orig(self, interactor);
                // The count is compared after the original Pet has counted this pet.
                if (NetworkServer.active && self.petCount == self.maxPets && EclipseStagePool.IsActive(Run.instance))
                {
                    Vector3 position = self.transform.position;
                    // If both settings are on, both portals are placed around the same frog
                    // position.
                    if (ModSettings.FrogPortalToPrimeMeridian.Value) OpenPrimeMeridianPortal(position);
                    if (ModSettings.FrogPortalToNeuralSanctum.Value) OpenNeuralSanctumPortal(position);
                }
            };
        }

        // A teleporter's Colossus portal is closed on an added map; any other while the eclipse pool is in play.
        static bool IsClosedColossusPortal(PortalSpawner spawner, out string source)
        {
            // A spawner under a teleporter is closed only on an added map. Any other spawner, such
            // as one under a Halcyon Shrine, is closed on every map while the pool is active. For
            // other spawners, the spawner's own name serves as the source in the log.
            if (spawner.GetComponentInParent<TeleporterInteraction>())
            {
                source = "teleporter";
                return AddedMaps.InPlay() is not null;
            }
            source = spawner.GetComponentInParent<HalcyoniteShrineInteractable>() ? "Halcyon Shrine" : spawner.name;
            return EclipseStagePool.IsActive(Run.instance);
        }

        // The Solutional Haunt portal always, and Conduit Canyon's while that map is disabled.
        static bool IsClosedAlloyedPortal(PortalSpawner spawner) =>
            ModSettings.NoSolutionalHauntPortals.Value
            && spawner.PortalSpawnCard
            && EclipseStagePool.IsActive(Run.instance)
            && spawner.PortalSpawnCard.name switch
            {
                SolutionalHauntPortalCard => true,
                ConduitCanyonPortalCard => !StageMaps.IsEnabled(ConduitCanyon),
                _ => false,
            };

        static void OpenPrimeMeridianPortal(Vector3 position)
        {
            Run run = Run.instance;
            SceneDef sceneDef = SceneCatalog.FindSceneDef(PrimeMeridian);
            // Nothing opens if the scene is unknown, the run cannot pick it, or False Son has been
            // beaten.
            if (!sceneDef || !run.CanPickStage(sceneDef) || run.GetEventFlag(FalseSonBeatenFlag)) return;
            GameObject portal = SpawnPortal(Addressables.LoadAssetAsync<SpawnCard>(ColossusPortalAddress).WaitForCompletion(), position);
            if (!portal) { Log.Warning("Could not place the portal to Prime Meridian."); return; }
            // The exit is pointed straight at Prime Meridian: it is not marked as an alternate
            // path and does not follow the run's next stage.
            if (portal.TryGetComponent(out SceneExitController exit))
            {
                exit.isAlternatePath = false;
                exit.useRunNextStageScene = false;
                exit.destinationScene = sceneDef;
            }
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "PORTAL_STORM_OPEN" });
            Log.Info("Commencement: the frog opened a portal to Prime Meridian.");
        }

        static void OpenNeuralSanctumPortal(Vector3 position)
        {
            Run run = Run.instance;
            SceneDef sceneDef = SceneCatalog.FindSceneDef(NeuralSanctum);
            // Nothing opens if the scene is unknown, the run cannot pick it, or the Solus heart
            // has been beaten.
            if (!sceneDef || !run.CanPickStage(sceneDef) || run.GetEventFlag(SolusHeartBeatenFlag)) return;
            // The card is built once from the Colossus portal card with the Neural Sanctum portal prefab.
            if (!neuralSanctumPortalCard)
            {
                InteractableSpawnCard colossus = Addressables.LoadAssetAsync<InteractableSpawnCard>(ColossusPortalAddress).WaitForCompletion();
                GameObject portalModel = Addressables.LoadAssetAsync<GameObject>(NeuralSanctumPortalAddress).WaitForCompletion();
                // If either asset fails to load, the card stays unset and the next full pet tries
                // again.
                if (!colossus || !portalModel) { Log.Warning("The portal to Neural Sanctum is missing."); return; }
                // Instantiate makes a copy, so the loaded Colossus card asset itself keeps its
                // name and prefab.
                neuralSanctumPortalCard = UnityEngine.Object.Instantiate(colossus);
                neuralSanctumPortalCard.name = "iscNeuralSanctumPortal";
                neuralSanctumPortalCard.prefab = portalModel;
            }
            GameObject portal = SpawnPortal(neuralSanctumPortalCard, position);
            if (!portal) { Log.Warning("Could not place the portal to Neural Sanctum."); return; }
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "PORTAL_SOLUSSHOP_OPEN" });
            Log.Info("Commencement: the frog opened a portal to Neural Sanctum.");
        }

        // Places a portal 10 to 40 units from the position.
        static GameObject SpawnPortal(SpawnCard portalCard, Vector3 position)
        {
            // A null card gives a null portal, which both callers log as a warning.
            if (!portalCard) return null;
            DirectorPlacementRule placementRule = new()
            {
                placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                minDistance = 10f,
                maxDistance = 40f,
                position = position,
            };
            // Placement is approximate, between 10 and 40 units from the position. Each placement
            // takes one value from the stage's random generator as its seed.
            return DirectorCore.instance.TrySpawnObject(new(portalCard, placementRule, new(Run.instance.stageRng.nextUlong)));
        }
    }
}
