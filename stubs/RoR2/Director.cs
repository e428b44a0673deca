// Stand-in for the game's directors and their cards (RoR2): spawn cards, director cards and their
// category selections, pools and blends, the stage's card info, the scene director, the combat
// director and the director core that places what is spawned.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2
{
    public enum HullClassification { Human, Golem, BeetleQueen }

    [Flags]
    public enum NodeFlags { None = 0, NoCharacterSpawn = 1, NoChestSpawn = 2, NoShrineSpawn = 4 }

    public class SpawnCard : ScriptableObject
    {
        public struct SpawnResult
        {
            public bool success;
            public GameObject spawnedInstance;
            public DirectorSpawnRequest spawnRequest;
        }

        // Raised on the host for everything spawned from a card.
        public static Action<SpawnResult> onSpawnedServerGlobal;

        public GameObject prefab;
        public int directorCreditCost;
        public ExpansionDef requiredExpansion;
    }

    public sealed class CharacterSpawnCard : SpawnCard
    {
        public bool forbiddenAsBoss;
    }

    public sealed class InteractableSpawnCard : SpawnCard
    {
        public NodeFlags forbiddenFlags;
        public HullClassification hullSize = HullClassification.Golem;
        public bool orientToFloor = true;
    }

    public class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight;
        public bool preventOverhead;

        public SpawnCard GetSpawnCard() => spawnCard;

        // A card can spawn when its card is there and the run has what it needs.
        public bool IsAvailable() => spawnCard && (!spawnCard.requiredExpansion || Run.instance && Run.instance.IsExpansionEnabled(spawnCard.requiredExpansion));
    }

    public class DirectorCardCategorySelection : ScriptableObject
    {
        public struct Category
        {
            public string name;
            public float selectionWeight;
            public DirectorCard[] cards;
        }

        public Category[] categories = Array.Empty<Category>();
        public List<ExpansionDef> expansionsInEffect;

        public int FindCategoryIndexByName(string categoryName) => Array.FindIndex(categories, category => category.name == categoryName);

        public int AddCategory(string categoryName, float selectionWeight)
        {
            categories = categories.Append(new Category { name = categoryName, selectionWeight = selectionWeight, cards = Array.Empty<DirectorCard>() }).ToArray();
            return categories.Length - 1;
        }

        public int AddCard(int categoryIndex, DirectorCard card)
        {
            categories[categoryIndex].cards = (categories[categoryIndex].cards ?? Array.Empty<DirectorCard>()).Append(card).ToArray();
            return categories[categoryIndex].cards.Length - 1;
        }

        public float SumAllWeightsInCategory(Category category) => category.cards.Sum(card => card.selectionWeight);

        public void RemoveCardsThatFailFilter(Predicate<DirectorCard> predicate)
        {
            for (int i = 0; i < categories.Length; i++)
                categories[i].cards = Array.FindAll(categories[i].cards, predicate);
        }

        protected internal override Object Copy()
        {
            var copy = (DirectorCardCategorySelection)base.Copy();
            copy.categories = categories.Select(category => new Category { name = category.name, selectionWeight = category.selectionWeight, cards = category.cards.ToArray() }).ToArray();
            copy.expansionsInEffect = expansionsInEffect?.ToList();
            return copy;
        }
    }

    public sealed class DccsPool : ScriptableObject
    {
        public sealed class PoolEntry
        {
            public DirectorCardCategorySelection dccs;
            public float weight = 1f;
            // The expansion an entry belongs to; none for the base game's.
            public ExpansionDef requiredExpansion;
        }

        public sealed class Category
        {
            public string name;
            public float categoryWeight = 1f;
            public PoolEntry[] alwaysIncluded = Array.Empty<PoolEntry>();
        }

        public Category[] poolCategories = Array.Empty<Category>();
    }

    public static class DCCSBlender
    {
        // A new selection blending up to mixLimit of the category's selections, drawn by weight
        // with the rng, from those of the expansions in effect where they are given.
        public static DirectorCardCategorySelection GetBlendedDCCS(DccsPool.Category dccsPoolCategory, ref Xoroshiro128Plus rng, ClassicStageInfo stageInfo, int contentSourceMixLimit, List<ExpansionDef> expansionsInEffect)
        {
            var candidates = dccsPoolCategory.alwaysIncluded
                .Where(entry => entry.dccs && (expansionsInEffect == null || !entry.requiredExpansion || expansionsInEffect.Contains(entry.requiredExpansion)))
                .ToList();
            var chosen = new List<DirectorCardCategorySelection>();
            while (candidates.Count > 0 && chosen.Count < Math.Max(1, contentSourceMixLimit))
            {
                var selection = new WeightedSelection<DccsPool.PoolEntry>();
                foreach (var candidate in candidates) selection.AddChoice(candidate, candidate.weight);
                var entry = selection.Evaluate(rng.nextNormalizedFloat);
                candidates.Remove(entry);
                chosen.Add(entry.dccs);
            }
            return BlendSpecificDCCS(chosen);
        }

        // A new selection with the cards of the given ones merged category by category; a
        // category keeps the weight it first came with.
        public static DirectorCardCategorySelection BlendSpecificDCCS(List<DirectorCardCategorySelection> dccsList)
        {
            var blend = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            foreach (var dccs in dccsList)
            {
                foreach (var category in dccs.categories)
                {
                    int index = blend.FindCategoryIndexByName(category.name);
                    if (index < 0) index = blend.AddCategory(category.name, category.selectionWeight);
                    foreach (var card in category.cards) blend.AddCard(index, card);
                }
            }
            return blend;
        }
    }

    public sealed class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }

        internal override void Attached() => instance = this;

        internal static void ClearInstance() => instance = null;
    }

    public sealed class ClassicStageInfo : MonoBehaviour
    {
        public int sceneDirectorInteractibleCredits;
        public int sceneDirectorMonsterCredits;
        public DirectorCardCategorySelection interactableCategories;
        // The stage's own monsters, and the copy the stage's directors use.
        public DirectorCardCategorySelection monsterCategories;
        public DirectorCardCategorySelection modifiableMonsterCategories;
        public ulong seedServer;
        public int contentSourceMixLimit = 2;
        public int contentInteractableSourceMixLimit = 2;

        // Builds the stage's card selections, from the forced ones where given, each a copy.
        public void RebuildCards(DirectorCardCategorySelection forcedMonsterCategory = null, DirectorCardCategorySelection forcedInteractableCategory = null) =>
            On.RoR2.ClassicStageInfo.Call_RebuildCards((self, monsters, interactables) =>
            {
                // Unlike the game, which draws the stage's selections from its card pools through
                // the blender, this stub copies the forced selection, or else the stage's own
                // field, as it stands.
                var monsterSource = monsters ? monsters : self.monsterCategories;
                var interactableSource = interactables ? interactables : self.interactableCategories;
                self.modifiableMonsterCategories = monsterSource ? Object.Instantiate(monsterSource) : null;
                self.interactableCategories = interactableSource ? Object.Instantiate(interactableSource) : null;
            }, this, forcedMonsterCategory, forcedInteractableCategory);
    }

    public sealed class SceneDirector : MonoBehaviour
    {
        // Raised with the interactable cards the director builds, before it spends its credits.
        public static Action<SceneDirector, DirectorCardCategorySelection> onGenerateInteractableCardSelection;

        public SpawnCard teleporterSpawnCard;
        public int interactableCredit;
        public int monsterCredit;
        // What Start built and placed.
        public DirectorCardCategorySelection interactableSelection;
        public GameObject teleporterInstance;

        public void Start() => On.RoR2.SceneDirector.Call_Start(self => self.StartOrig(), this);

        void StartOrig()
        {
            // This stub copies the stage's credits and interactable cards, raises the event and
            // then places the teleporter. It spends none of the credits and spawns no
            // interactables or monsters, and it runs without the host-only check, unlike the
            // game's scene director, which populates the stage on the host.
            var stageInfo = SceneInfo.instance ? SceneInfo.instance.GetComponent<ClassicStageInfo>() : null;
            if (stageInfo)
            {
                interactableCredit = stageInfo.sceneDirectorInteractibleCredits;
                monsterCredit = stageInfo.sceneDirectorMonsterCredits;
                if (stageInfo.interactableCategories)
                {
                    interactableSelection = Instantiate(stageInfo.interactableCategories);
                    onGenerateInteractableCardSelection?.Invoke(this, interactableSelection);
                }
            }
            if (teleporterSpawnCard && DirectorCore.instance)
            {
                teleporterInstance = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(teleporterSpawnCard,
                    new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random }, new Xoroshiro128Plus(1UL)));
            }
        }
    }

    public sealed class DirectorPlacementRule
    {
        public enum PlacementMode { Direct, Approximate, NearestNode, Random }

        public PlacementMode placementMode;
        public float minDistance;
        public float maxDistance;
        public Vector3 position;
    }

    public sealed class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
            this.rng = rng;
        }
    }

    public sealed class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }

        internal override void Attached() => instance = this;

        internal static void ClearInstance() => instance = null;

        // Places a copy of the card's prefab within the rule's distances of its position.
        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest)
        {
            // This stub ignores the placement mode and the node graph and fails only for a missing
            // card or prefab. Instead it always puts the copy along the x axis from the rule's
            // position, at a distance drawn between the minimum and maximum. The game looks for a
            // free node that fits the rule and can fail there.
            var card = directorSpawnRequest.spawnCard;
            if (!card || !card.prefab) return null;
            var rule = directorSpawnRequest.placementRule;
            var spawned = Instantiate(card.prefab);
            float distance = rule.minDistance + (rule.maxDistance - rule.minDistance) * directorSpawnRequest.rng.nextNormalizedFloat;
            spawned.transform.position = rule.position + new Vector3(distance, 0f, 0f);
            if (NetworkServer.active)
                SpawnCard.onSpawnedServerGlobal?.Invoke(new SpawnCard.SpawnResult { success = true, spawnedInstance = spawned, spawnRequest = directorSpawnRequest });
            return spawned;
        }
    }

    public sealed class CombatDirector : MonoBehaviour
    {
        public float monsterCredit;
        public Xoroshiro128Plus rng = new(3UL);
        public WeightedSelection<DirectorCard> finalMonsterCardsSelection;
        DirectorCard overrideBossCard;
        // The card the director will spawn next, and the last Halcyonite it sent.
        public DirectorCard currentMonsterCard;
        public GameObject lastHalcyonite;
        public int lastHalcyoniteLevel;

        public bool HasOverrideBoss() => overrideBossCard != null;

        public void OverrideNextBossCard(DirectorCard card, bool ignoreMonsterCost) => overrideBossCard = card;

        public void SetNextSpawnAsBoss() => On.RoR2.CombatDirector.Call_SetNextSpawnAsBoss(self => self.SetNextSpawnAsBossOrig(), this);

        void SetNextSpawnAsBossOrig()
        {
            if (overrideBossCard != null)
            {
                currentMonsterCard = overrideBossCard;
                return;
            }
            var champions = new WeightedSelection<DirectorCard>();
            for (int i = 0; finalMonsterCardsSelection != null && i < finalMonsterCardsSelection.Count; i++)
            {
                var choice = finalMonsterCardsSelection.GetChoice(i);
                var card = choice.value.GetSpawnCard();
                if (choice.value.IsAvailable() && card.prefab.GetComponent<CharacterMaster>().bodyPrefab.GetComponent<CharacterBody>().isChampion
                    && !(card is CharacterSpawnCard { forbiddenAsBoss: true }))
                    champions.AddChoice(choice.value, choice.weight);
            }
            currentMonsterCard = champions.Count > 0 ? champions.Evaluate(rng.nextNormalizedFloat) : null;
        }

        // Sends a Halcyon Shrine's Halcyonite, with the bonus of the level it is given.
        public void HalcyoniteShrineActivation(float monsterCredit, DirectorCard chosenDirectorCard, int difficultyLevel, Transform shrineTransform) =>
            On.RoR2.CombatDirector.Call_HalcyoniteShrineActivation((self, credit, card, level, at) => self.HalcyoniteShrineActivationOrig(card, level, at),
                this, monsterCredit, chosenDirectorCard, difficultyLevel, shrineTransform);

        void HalcyoniteShrineActivationOrig(DirectorCard card, int level, Transform at)
        {
            lastHalcyoniteLevel = level;
            lastHalcyonite = card == null || !DirectorCore.instance ? null : DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card.spawnCard,
                new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Approximate, position = at.position, maxDistance = 20f }, rng));
        }
    }
}
