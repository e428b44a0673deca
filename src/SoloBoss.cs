using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace EclipseAllMaps {
  // A teleporter boss: its name, where to find its spawn card and what it usually costs.
  internal sealed class SoloBoss {
    internal readonly string Name;
    readonly string cardAddress;
    readonly int? usualCostOverride;
    CharacterSpawnCard card;
    DirectorCard directorCard;
    int usualCost;

    // The health boost worked out for this boss, which BoostHealth gives it as it spawns.
    float healthMultiplier = 1f;

    internal SoloBoss(string name, string cardAddress, int? usualCost = null) {
      Name = name;
      this.cardAddress = cardAddress;
      usualCostOverride = usualCost;
      // Every boss made is listed, so the spawn hook can match its card.
      all.Add(this);
    }

    // Gives each of these bosses its health boost when its card spawns it.
    internal static void Init() {
      SpawnCard.onSpawnedServerGlobal += result => {
        if (!result.success || !result.spawnedInstance || result.spawnRequest == null) {
          return;
        }
        foreach (SoloBoss boss in all) {
          // Only the first boss whose card matches is boosted; cards that were never loaded are
          // skipped.
          if (boss.card && result.spawnRequest.spawnCard == boss.card) {
            boss.BoostHealth(result.spawnedInstance);
            return;
          }
        }
      };
    }

    // Puts this boss on the teleporter at a cost that splits the budget into one share per shrine and hex stack, with extra health where the cost is above the usual one.
    internal bool OverrideNextBoss(CombatDirector bossDirector, TeleporterInteraction teleporter) {
      if (!Load()) {
        return false;
      }
      float credit = bossDirector.monsterCredit;
      int sharing = 1 + teleporter.shrineBonusStacks + teleporter.hexBonusStacks;
      int shareCost = Mathf.FloorToInt(credit / sharing);
      // The cost is the larger of one share and the usual cost, capped at the whole credit and
      // never below 1. Example: 1200 credits, 2 shrine stacks and 1 hex stack make 4 shares of
      // 300; with a usual cost of 600 the card costs 600.
      card.directorCreditCost = Mathf.Max(1, Mathf.Min(Mathf.Max(shareCost, usualCost), Mathf.FloorToInt(credit)));
      // Health rises only when a share is worth more than the usual cost: 1200 credits in one
      // share over a usual 600 gives x2.00.
      healthMultiplier = Mathf.Max(1f, (float)card.directorCreditCost / usualCost);
      bossDirector.OverrideNextBossCard(directorCard, false);
      Log.Info($"Teleporter boss: {Name}, {Mathf.Max(1, Mathf.FloorToInt(credit / card.directorCreditCost))} of them with x{healthMultiplier:0.00} health ({credit:0} credits, {sharing} share(s)).");
      return true;
    }

    // Loads this boss's card the first time it is wanted, and tells whether it can spawn.
    bool Load() {
      if (!card) {
        CharacterSpawnCard spawnCard = Addressables.LoadAssetAsync<CharacterSpawnCard>(cardAddress).WaitForCompletion();
        if (!spawnCard) {
          Log.Warning($"{cardAddress} is missing; no {Name} as a teleporter boss.");
          return false;
        }
        // A copy, so changing its cost leaves the shared asset as it was.
        card = UnityEngine.Object.Instantiate(spawnCard);
        card.name = spawnCard.name;
        // Never below 1, so the health multiplier never divides by zero.
        usualCost = Mathf.Max(1, usualCostOverride ?? spawnCard.directorCreditCost);
        directorCard = new DirectorCard { spawnCard = card, selectionWeight = 1 };
      }
      // Checked on every call, since availability can change between stages after the first load.
      return directorCard.IsAvailable();
    }

    // Raises the boss's health by the multiplier, counting the health upgrades it already has.
    void BoostHealth(GameObject masterObject) {
      if (healthMultiplier <= 1f || !masterObject.TryGetComponent<CharacterMaster>(out CharacterMaster boss) || !boss.inventory) {
        return;
      }
      int existingStacks = boss.inventory.GetItemCountPermanent(RoR2Content.Items.BoostHp);
      // Ten plus the existing stacks makes the boost scale the health already given. Example: no
      // stacks and x2.00 give 10 more.
      boss.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, Mathf.RoundToInt((10 + existingStacks) * (healthMultiplier - 1f)));
    }

    static readonly List<SoloBoss> all = new List<SoloBoss>();
  }
}
