// Not a stand-in for any one thing: what starts the stand-in game afresh, for the tests and the
// example, since the game, the loader and the hook assembly keep static state.
using BepInEx.Bootstrap;
using RiskOfOptions;
using RoR2;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace StandIn
{
    public static class World
    {
        public static void Reset()
        {
            On.HookEndpoints.ClearAll();
            SpawnCard.onSpawnedServerGlobal = null;
            SceneDirector.onGenerateInteractableCardSelection = null;
            Stage.onServerStageBegin = null;
            CharacterBody.onBodyStartGlobal = null;
            Run.onPlayerFirstCreatedServer = null;
            Run.ClearInstance();
            SceneInfo.ClearInstance();
            DirectorCore.ClearInstance();
            TeleporterInteraction.ClearInstance();
            RunArtifactManager.ClearInstance();
            RoR2.Console.instance = null;
            SceneCatalog.Reset();
            InstanceTracker.Clear();
            Addressables.Clear();
            Chat.log.Clear();
            Util.karmaEvents.Clear();
            Language.strings.Clear();
            Chainloader.PluginInfos.Clear();
            ModSettingsManager.Mods.Clear();
            NetworkServer.active = true;
        }
    }
}
