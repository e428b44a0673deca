/*
 * Before the scene director starts on the server, this replaces the current stage's interactable
 * and monster credits with fixed values when an added map is in play and credit balancing is on.
 * The values depend on the stage the map counts as. The hook rebalances first and then runs the
 * original Start, so the director reads the new values.
 */
using RoR2;
using UnityEngine.Networking;

namespace EclipseAllMaps
{
    static class AddedMapCredits
    {
        internal static void Init()
        {
            // SceneDirector.Start reads the stage's credits, so they are set before it runs.
            On.RoR2.SceneDirector.Start += (orig, self) =>
            {
                // Only the server changes the credits. Elsewhere the original Start runs
                // untouched.
                if (NetworkServer.active) Rebalance();
                orig(self);
            };
        }

        // Interactable and monster credits by stage.
        static (int interactable, int monster)? MedianCredits(int stage) =>
            stage switch
            {
                2 => (280, 100),
                3 => (280, 100),
                4 => (400, 230),
                5 => (545, 230),
                _ => null,
            };

        static void Rebalance()
        {
            AddedMap map = AddedMaps.InPlay();
            ClassicStageInfo stageInfo = SceneInfo.instance ? SceneInfo.instance.GetComponent<ClassicStageInfo>() : null;
            if (map == null || !stageInfo || !ModSettings.BalanceCredits.Value) return;

            // StageOf returns the map's fixed stage if it has one, otherwise the scene's stage
            // order. For example, voidstage counts as stage 5 and gets 545 interactable and 230
            // monster credits.
            int stage = map.StageOf(SceneCatalog.FindSceneDef(map.SceneName));
            (int interactable, int monster)? credits = MedianCredits(stage);
            // Stage 1, and any stage above 5, keeps its own credits.
            if (!credits.HasValue) return;
            (int interactable, int monster) = credits.Value;

            Log.Info($"{SceneCatalog.mostRecentSceneDef.cachedName} as stage {stage}: " +
                     $"interactable credits {stageInfo.sceneDirectorInteractibleCredits} -> {interactable}, " +
                     $"monster credits {stageInfo.sceneDirectorMonsterCredits} -> {monster}.");
            stageInfo.sceneDirectorInteractibleCredits = interactable;
            stageInfo.sceneDirectorMonsterCredits = monster;
        }
    }
}
