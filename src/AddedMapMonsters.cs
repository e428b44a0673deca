/*
 * On the server, during Void Locus's first loop as an added map, this gives the stage info's card
 * rebuild a temporary monster selection in place of its own. The selection starts from a blend of
 * Sky Meadow's Standard monster category, seeded from the stage's server seed. Sky Meadow's
 * Nullifier cards are then removed, and up to three void monsters are added to their categories.
 * The selection is passed as the forced monster category and destroyed after the rebuild, even if
 * the rebuild throws.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace EclipseAllMaps
{
    static class AddedMapMonsters
    {
        const string VoidLocus = "voidstage";
        // Below this many cleared stages Void Locus counts as being in its first loop.
        const int VanillaVoidLocusMinStagesCleared = 6;
        const string SkyMeadowMonstersAddress = "RoR2/Base/skymeadow/dpSkyMeadowMonsters.asset";

        // Void monsters added to their category, each weighted at the category's total weight.
        static readonly (string category, string card, bool preventOverhead)[] VoidMonsters =
        [
            ("Champions", "RoR2/DLC1/VoidMegaCrab/cscVoidMegaCrab.asset", false),
            ("Minibosses", "RoR2/Base/Nullifier/cscNullifier.asset", true),
            ("Basic Monsters", "RoR2/DLC1/VoidBarnacle/cscVoidBarnacle.asset", true),
        ];

        internal static void Init()
        {
            // In its first loop, Void Locus rebuilds its cards from a temporary monster list.
            On.RoR2.ClassicStageInfo.RebuildCards += (orig, self, forcedMonsterCategory, forcedInteractableCategory) =>
            {
                // A forced monster category from the caller takes precedence; the temporary list
                // is built only when none was given.
                DirectorCardCategorySelection monsters = !forcedMonsterCategory
                    && NetworkServer.active
                    && IsFirstLoopVoidLocus()
                    ? FirstLoopVoidLocusMonsters(self) : null;
                // When nothing was built, the call goes through exactly as requested.
                if (!monsters) { orig(self, forcedMonsterCategory, forcedInteractableCategory); return; }
                try { orig(self, monsters, forcedInteractableCategory); }
                finally { Object.Destroy(monsters); }
            };
        }

        /// <summary>
        /// A stage clear count from 0 to 5 counts as the first loop; from 6 on, the stage's own
        /// monsters apply. An added map must be in play and the current scene's name must be
        /// exactly voidstage.
        /// </summary>
        static bool IsFirstLoopVoidLocus() =>
            AddedMaps.InPlay() is not null
            && SceneCatalog.mostRecentSceneDef.cachedName == VoidLocus
            && Run.instance.stageClearCount < VanillaVoidLocusMinStagesCleared
            && ModSettings.VoidLocusMonsters.Value;

        // Sky Meadow's standard monsters with the void monsters folded in.
        static DirectorCardCategorySelection FirstLoopVoidLocusMonsters(ClassicStageInfo stageInfo)
        {
            DccsPool pool = Addressables.LoadAssetAsync<DccsPool>(SkyMeadowMonstersAddress).WaitForCompletion();
            DccsPool.Category category = pool
                ? pool.poolCategories.FirstOrDefault(category => category.name == "Standard")
                : null;
            // This is reached both when the pool asset fails to load and when the pool has no
            // category named Standard.
            if (category is null)
            {
                Log.Warning($"{SkyMeadowMonstersAddress} has no Standard category; Void Locus keeps its own monsters.");
                return null;
            }

            // The same server seed always yields the same blended monster list.
            Xoroshiro128Plus rng = new(stageInfo.seedServer);
            DirectorCardCategorySelection monsters = DCCSBlender.GetBlendedDCCS(
                category, ref rng, stageInfo, stageInfo.contentSourceMixLimit, null);

            // Sky Meadow's own Nullifiers go; the void one is added below.
            monsters.RemoveCardsThatFailFilter(card => card.GetSpawnCard()?.name != "cscNullifier");

            foreach ((string categoryName, string cardAddress, bool preventOverhead) in VoidMonsters)
            {
                int index = monsters.FindCategoryIndexByName(categoryName);
                // A category the blend did not produce is skipped, so its void monster is not
                // added.
                if (index < 0) continue;
                // The new card's weight equals the category's summed weight, rounded, with a floor
                // of 1. For example, cards weighing 3 and 1 sum to 4, so the void card gets 4 out
                // of a new total of 8. A sum of 2.6 becomes 3, and an empty category's 0 becomes
                // 1.
                float totalWeight = monsters.SumAllWeightsInCategory(monsters.categories[index]);
                // The spawn card is loaded synchronously each time the list is built.
                monsters.AddCard(index, new DirectorCard
                {
                    spawnCard = Addressables.LoadAssetAsync<SpawnCard>(cardAddress).WaitForCompletion(),
                    selectionWeight = Mathf.Max(1, Mathf.RoundToInt(totalWeight)),
                    preventOverhead = preventOverhead,
                });
            }

            Log.Info($"Void Locus monsters (first loop): {Describe(monsters)}");
            return monsters;
        }

        /// <summary>
        /// Only available cards are listed, each with every "csc" removed from its name and
        /// followed by its weight. For example, a card named cscFoo with weight 4 prints as "Foo
        /// x4".
        /// </summary>
        static string Describe(DirectorCardCategorySelection monsters) =>
            string.Join("; ", monsters.categories.Select(category =>
                $"{category.name}: {string.Join(", ", category.cards.Where(card => card.IsAvailable())
                    .Select(card => $"{card.GetSpawnCard().name.Replace("csc", "")} x{card.selectionWeight}"))}"));
    }
}
