/*
 * On the server, this replaces Void Locus's interactable categories after the stage info rebuilds
 * its cards. It does so only when the added map in play is Void Locus and the setting is on. The
 * replacement comes from one category drawn from Sky Meadow's interactable pool, blended with Void
 * Locus's own list. The draw uses a generator seeded from the stage's server seed. The temporary
 * drawn selection is destroyed once merged, and each category's share and cards are logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace EclipseAllMaps
{
    static class AddedMapInteractables
    {
        const string VoidLocus = "voidstage";
        // Sky Meadow's interactable pool.
        const string SkyMeadowInteractablesAddress = "RoR2/Base/skymeadow/dpSkyMeadowInteractables.asset";
        // Void Locus's own interactable list.
        const string VoidLocusInteractablesAddress = "RoR2/DLC1/voidstage/dccsVoidStageInteractables.asset";

        internal static void Init()
        {
            // Unless a category selection was forced, Void Locus gets the blended list.
            On.RoR2.ClassicStageInfo.RebuildCards += (orig, self, forcedMonsterCategory, forcedInteractableCategory) =>
            {
                // The original rebuild runs first, so the categories it sets can then be
                // overwritten.
                orig(self, forcedMonsterCategory, forcedInteractableCategory);
                if (!forcedInteractableCategory && NetworkServer.active
                    && ModSettings.VoidLocusInteractables.Value
                    && AddedMaps.InPlay()?.SceneName == VoidLocus)
                {
                    // A null result leaves the stage's own categories in place.
                    DirectorCardCategorySelection interactables = VoidLocusInteractables(self);
                    if (interactables) self.interactableCategories = interactables;
                }
            };
        }

        // Sky Meadow's first interactable category blended with Void Locus's own list.
        static DirectorCardCategorySelection VoidLocusInteractables(ClassicStageInfo stageInfo)
        {
            DccsPool skyMeadow = Addressables.LoadAssetAsync<DccsPool>(SkyMeadowInteractablesAddress).WaitForCompletion();
            DirectorCardCategorySelection voidLocus = Addressables.LoadAssetAsync<DirectorCardCategorySelection>(VoidLocusInteractablesAddress).WaitForCompletion();
            // This branch is taken if either asset fails to load, or if Sky Meadow's pool has no
            // categories to draw from.
            if (!skyMeadow || skyMeadow.poolCategories.Length == 0 || !voidLocus)
            {
                Log.Warning("Sky Meadow's or Void Locus's interactable list is missing; Void Locus keeps its own interactables.");
                return null;
            }

            // The expansions in effect come from the stage's monster cards.
            List<ExpansionDef> expansionsInEffect = stageInfo.modifiableMonsterCategories is { expansionsInEffect.Count: > 0 } cards
                ? new(cards.expansionsInEffect)
                : null;
            // The generator is seeded from seedServer, so the same stage seed gives the same draw.
            Xoroshiro128Plus rng = new(stageInfo.seedServer);
            DirectorCardCategorySelection chosen = DCCSBlender.GetBlendedDCCS(
                skyMeadow.poolCategories[0], ref rng, stageInfo, stageInfo.contentInteractableSourceMixLimit, expansionsInEffect);
            DirectorCardCategorySelection interactables = DCCSBlender.BlendSpecificDCCS(new() { chosen, voidLocus });
            // The drawn selection is only an input to the second blend; only the blend's result is
            // kept and returned.
            UnityEngine.Object.Destroy(chosen);

            Log.Info($"Void Locus interactables: {Describe(interactables)}");
            return interactables;
        }

        static string Describe(DirectorCardCategorySelection interactables)
        {
            // Each share is the category's weight divided by the sum of all weights, printed as a
            // whole percent. For example, weights 6 and 2 print as about 75 and 25 percent.
            float totalWeight = interactables.categories.Sum(category => category.selectionWeight);
            // Every "isc" is removed from the card names. A card with no spawn card contributes an
            // empty name.
            return string.Join("; ", interactables.categories.Select(category =>
                $"{category.name} {category.selectionWeight / totalWeight:P0} " +
                $"({string.Join(", ", category.cards.Select(card => card.GetSpawnCard()?.name.Replace("isc", "")))})"));
        }
    }
}
