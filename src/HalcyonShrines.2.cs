using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace EclipseAllMaps {
    // Puts a Halcyon Shrine into the interactables of every stage in 1-5 that does not already have one, in its own
    // "Storm Stuff" category: the tier 1 shrine on stage 1, the usual one on the others. From stage 4 on, Halcyon
    // Shrines get their monster waves halved and their Halcyonite's gold bonus halved.
    internal static class HalcyonShrines {
        private const string Tier1ShrineAddress = "RoR2/DLC2/iscShrineHalcyoniteTier1.asset";
        private const string ShrineAddress = "RoR2/DLC2/iscShrineHalcyonite.asset";
        private const string CategoryName = "Storm Stuff";
        /// <summary>
        /// stageClearCount counts stages already cleared, so stage 4 starts at 3.
        /// </summary>
        private const int Stage4ClearCount = 3; // Run.stageClearCount going into stage 4
        private const int MaxGoldLevel = 15;

        private static DirectorCard tier1Shrine;
        private static DirectorCard shrine;

        internal static void Init() {
            // Weakened from stage 4: the monster waves get half the credits.
            On.RoR2.HalcyoniteShrineInteractable.Awake += (orig, self) => {
                orig(self);
                // Server only, since the shrine's monster credit matters only where the director
                // runs.
                if (NetworkServer.active && IsWeakened()) self.monsterCredit *= 0.5f;
            };
            On.RoR2.CombatDirector.HalcyoniteShrineActivation += (orig, self, monsterCredit, chosenDirectorCard, difficultyLevel, shrineTransform) => {
                if (IsWeakened()) {
                    // The Halcyonite gets half the bonus from the gold drained, capped at MaxGoldLevel first.
                    var drained = Mathf.Min(difficultyLevel, MaxGoldLevel) / 2;
                    Log.Info($"Halcyon Shrine: Halcyonite gold bonus {difficultyLevel} -> {drained}.");
                    difficultyLevel = drained;
                }
                orig(self, monsterCredit, chosenDirectorCard, difficultyLevel, shrineTransform);
            };
            // Stages 1-5 only, and only for a stage whose interactables hold no Halcyon Shrine yet.
            SceneDirector.onGenerateInteractableCardSelection += (sceneDirector, interactables) => {
                // Run.instance may be null here; IsActive then fails through AppliesTo.
                if (!ModSettings.HalcyonShrineEveryStage.Value || !EclipseStagePool.IsActive(Run.instance)) return;
                var stage = CurrentStage();
                if (stage < 1 || stage > 5 ||
                    interactables.categories.Any(category => category.cards.Any(IsHalcyonShrine))) return;
                var isTier1 = stage == 1;
                // Cards are loaded once and cached; stage 1 uses the tier 1 shrine at weight 7,
                // the others the usual one at weight 1.
                var card = isTier1 ? tier1Shrine ?? (tier1Shrine = NewCard(Tier1ShrineAddress, 7))
                                   : shrine ?? (shrine = NewCard(ShrineAddress, 1));
                // The card's own availability check can leave a stage without the shrine.
                if (!card.IsAvailable()) return;
                // The category is reused when it is already there.
                var index = interactables.FindCategoryIndexByName(CategoryName);
                // A new category weighs 3 on stage 1 and 1.5 on later stages.
                if (index < 0) index = interactables.AddCategory(CategoryName, isTier1 ? 3f : 1.5f);
                interactables.AddCard(index, card);
                Log.Info($"{SceneCatalog.mostRecentSceneDef.cachedName}: a Halcyon Shrine can spawn.");
            };
        }

        // From stage 4 on, i.e. once three stages are cleared.
        private static bool IsWeakened() {
            return ModSettings.WeakerHalcyonShrines.Value && EclipseStagePool.IsActive(Run.instance) &&
                Run.instance.stageClearCount >= Stage4ClearCount;
        }

        private static DirectorCard NewCard(string address, int weight) => new DirectorCard {
            spawnCard = Addressables.LoadAssetAsync<SpawnCard>(address).WaitForCompletion(),
            selectionWeight = weight
        };

        private static bool IsHalcyonShrine(DirectorCard card) => card.GetSpawnCard() is SpawnCard spawnCard &&
            spawnCard.name.StartsWith("iscShrineHalcyonite");

        // The stage the current scene is played at: an added map's own stage, otherwise the scene's stage order.
        private static int CurrentStage() {
            var sceneDef = SceneCatalog.mostRecentSceneDef;
            var map = AddedMaps.Of(sceneDef);
            // Added maps count by their own stage, not the stage order they may hold while
            // refiled; with no scene the stage is 0, which adds no shrine.
            return map != null ? map.StageOf(SceneCatalog.FindSceneDef(map.SceneName)) : sceneDef ? sceneDef.stageOrder : 0;
        }
    }
}
