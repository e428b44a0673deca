// Stand-in for the game's characters and content (RoR2): masters, bodies, teams, inventories, the
// items, artifacts and endings the plug-in names.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral, Player, Monster, Lunar, Void }

    public sealed class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public sealed class ItemDef : ScriptableObject { }

    public sealed class ArtifactDef : ScriptableObject { }

    public sealed class Inventory : MonoBehaviour
    {
        Dictionary<ItemDef, int> items = new();

        public int GetItemCountPermanent(ItemDef itemDef) => items.TryGetValue(itemDef, out var count) ? count : 0;

        public void GiveItemPermanent(ItemDef itemDef, int count = 1) => items[itemDef] = GetItemCountPermanent(itemDef) + count;

        protected override void Copied() => items = new Dictionary<ItemDef, int>(items);
    }

    public sealed class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public bool godMode;

        public Inventory inventory => GetComponent<Inventory>();
    }

    public sealed class PlayerCharacterMasterController : MonoBehaviour
    {
        public CharacterMaster master => GetComponent<CharacterMaster>();
    }

    public sealed class CharacterBody : MonoBehaviour
    {
        // Raised as any body starts.
        public static Action<CharacterBody> onBodyStartGlobal;

        public bool isChampion;
        public Inventory inventory;

        public TeamComponent teamComponent => GetComponent<TeamComponent>();

        /// <summary>
        /// In this stub Start only raises onBodyStartGlobal, while the game's body also sets itself
        /// up, working out its stats among other things, when it starts.
        /// </summary>
        public void Start() => onBodyStartGlobal?.Invoke(this);
    }

    static class Content
    {
        internal static T Named<T>(string name) where T : ScriptableObject, new() => new() { name = name };
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static readonly ItemDef BoostHp = Content.Named<ItemDef>("BoostHp");
            public static readonly ItemDef PercentMaxHealth = Content.Named<ItemDef>("PercentMaxHealth");
            public static readonly ItemDef Feather = Content.Named<ItemDef>("Feather");
            public static readonly ItemDef FocusConvergence = Content.Named<ItemDef>("FocusConvergence");
        }

        public static class Artifacts
        {
            public static readonly ArtifactDef SingleMonsterType = Content.Named<ArtifactDef>("SingleMonsterType");
        }
    }

    public static class DLC1Content
    {
        public static class Items
        {
            public static readonly ItemDef AttackSpeedAndMoveSpeed = Content.Named<ItemDef>("AttackSpeedAndMoveSpeed");
        }
    }

    public static class DLC2Content
    {
        public static class GameEndings
        {
            public static readonly GameEndingDef RebirthEndingDef = new() { name = "RebirthEndingDef", cachedName = "RebirthEndingDef" };
        }
    }

    public static class DLC3Content
    {
        public static class GameEndings
        {
            public static readonly GameEndingDef DecompileEnding = new() { name = "DecompileEnding", cachedName = "DecompileEnding" };
        }
    }

    public static class DLC4Content
    {
        public static class GameEndings
        {
            public static readonly GameEndingDef CRSacrificeEndingGood = new() { name = "CRSacrificeEndingGood", cachedName = "CRSacrificeEndingGood" };
        }
    }
}
