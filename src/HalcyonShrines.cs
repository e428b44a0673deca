/*
 * Makes Halcyon Shrines weaker from stage 4 of an Eclipse run on, and lets one spawn on any of
 * stages 1 to 5. When the weaker-shrine setting is on, one hook halves the monster credit each
 * shrine gets on waking and another cuts the gold bonus level passed to the Halcyonite spawn. A
 * third hook adds a shrine card to the stage's interactable selection when it holds none, building
 * each card once and reusing it.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace EclipseAllMaps {
  internal static class HalcyonShrines {
    private const string Tier1ShrineAddress = "RoR2/DLC2/iscShrineHalcyoniteTier1.asset";
    private const string ShrineAddress = "RoR2/DLC2/iscShrineHalcyonite.asset";
    private const string CategoryName = "Storm Stuff";
    /// <summary>
    /// Three clears put the run on stage 4 or later, including every stage of later loops.
    /// </summary>
    private const int Stage4ClearCount = 3;
    private const int MaxGoldLevel = 15;

    private static DirectorCard tier1Shrine, shrine;

    internal static void Init() {
      On.RoR2.HalcyoniteShrineInteractable.Awake += (orig, self) => {
        orig(self);
        if (NetworkServer.active && IsWeakened()) {
          self.monsterCredit *= 0.5f;
        }
      };
      On.RoR2.CombatDirector.HalcyoniteShrineActivation += (orig, self, monsterCredit, chosenDirectorCard, difficultyLevel, shrineTransform) => {
        if (IsWeakened()) {
          // The level is capped at 15 before halving, so a level of 20 gives the same bonus as a
          // level of 15.
          var gold = Mathf.Min(difficultyLevel, MaxGoldLevel) / 2;
          Log.Info($"Halcyon Shrine: Halcyonite gold bonus {difficultyLevel} -> {gold}.");
          difficultyLevel = gold;
        }
        orig(self, monsterCredit, chosenDirectorCard, difficultyLevel, shrineTransform);
      };
      SceneDirector.onGenerateInteractableCardSelection += (sceneDirector, interactables) => {
        if (!ModSettings.HalcyonShrineEveryStage.Value || !EclipseStagePool.IsActive(Run.instance)) return;
        var stage = CurrentStage();
        // A scene whose stage is outside 1 to 5, including 0 when there is no scene def, gets no
        // shrine, nor does a selection that already holds a Halcyon card of either tier.
        if (stage is < 1 or > 5 || interactables.categories.Any(category => category.cards.Any(IsHalcyonShrine))) return;
        // Stage 1 gets the tier 1 shrine at weight 7 and later stages the regular one at weight 1;
        // each card is built on first use and then cached.
        var chosen = stage == 1 ? (tier1Shrine ??= NewCard(Tier1ShrineAddress, 7)) : (shrine ??= NewCard(ShrineAddress, 1));
        if (!chosen.IsAvailable()) return;
        var category = interactables.FindCategoryIndexByName(CategoryName);
        // The category weight applies only when the category is created here; an existing Storm
        // Stuff category keeps its own weight.
        if (category < 0) category = interactables.AddCategory(CategoryName, stage == 1 ? 3f : 1.5f);
        interactables.AddCard(category, chosen);
        Log.Info($"{SceneCatalog.mostRecentSceneDef.cachedName}: a Halcyon Shrine can spawn.");
      };
    }

    private static bool IsWeakened() => ModSettings.WeakerHalcyonShrines.Value && EclipseStagePool.IsActive(Run.instance) && Run.instance.stageClearCount >= Stage4ClearCount;

    // A director card for the shrine at the address, with the given weight.
    private static DirectorCard NewCard(string address, int weight) => new DirectorCard {
      spawnCard = Addressables.LoadAssetAsync<SpawnCard>(address).WaitForCompletion(),
      selectionWeight = weight,
    };

    // A Halcyon Shrine card of either tier, by its spawn card's name.
    private static bool IsHalcyonShrine(DirectorCard card) => card.GetSpawnCard() is { } spawnCard && spawnCard.name.StartsWith("iscShrineHalcyonite");

    // The stage a scene stands for: an added map's stage in the rotation, otherwise its own
    // stage order.
    private static int CurrentStage() {
      var scene = SceneCatalog.mostRecentSceneDef;
      var map = AddedMaps.Of(scene);
      if (map != null) return map.StageOf(SceneCatalog.FindSceneDef(map.SceneName));
      return scene ? scene.stageOrder : 0;
    }
  }
}
