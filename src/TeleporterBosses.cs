using RoR2;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace EclipseAllMaps {
  // Teleporter bosses for Eclipse runs: Alloy Hunter on later stages, and the robot bosses on Conduit Canyon.
  internal static class TeleporterBosses {
    const string ConduitCanyon = "conduitcanyon";
    /// <summary>
    /// Clears are counted from zero, so three clears means stage 4 is being played.
    /// </summary>
    const int Stage4ClearCount = 3;

    static readonly SoloBoss AlloyHunter = new SoloBoss("Alloy Hunter", "RoR2/DLC3/VultureHunter/cscVultureHunter.asset");
    static readonly SoloBoss AlloyWorshipUnit = new SoloBoss("Alloy Worship Unit", "RoR2/Base/RoboBallBoss/cscSuperRoboBallBoss.asset", 800);

    // Spawn cards of the two Solus bosses in the Conduit Canyon pick.
    const string SolusControlUnitAddress = "RoR2/Base/RoboBallBoss/cscRoboBallBoss.asset";
    const string SolusAmalgamatorAddress = "RoR2/DLC3/SolusAmalgamator/cscSolusAmalgamator.asset";

    static DirectorCard solusControlUnit;
    static DirectorCard solusAmalgamator;

    internal static void Init() {
      SoloBoss.Init();
      // On Conduit Canyon, with either boss setting on, the scripted fight does not start and its boss director gets no credit.
      On.RoR2.VultureFightOverride.Start += (orig, self) => {
        if (NetworkServer.active && OnConduitCanyon() && (ModSettings.AlloyHunterBoss.Value || ModSettings.RobotBosses.Value)) {
          // Runs before orig so the scripted fight never starts; the zeroed credit keeps its
          // director from also spawning bosses.
          self.triggerOnStart = false;
          TeleporterInteraction teleporter = self.GetComponent<TeleporterInteraction>();
          if (teleporter && teleporter.bossDirector) {
            teleporter.bossDirector.monsterCredit = 0f;
          }
          Log.Info("Conduit Canyon: no scripted Solus Control Unit and Alloy Hunter fight.");
        }
        orig(self);
      };
      // Picks this mod's boss for the teleporter of an Eclipse run, unless a boss is already set or the single monster type artifact is on.
      On.RoR2.CombatDirector.SetNextSpawnAsBoss += (orig, self) => {
        TeleporterInteraction teleporter = TeleporterInteraction.instance;
        // Only the host picks, and only for the teleporter's own director, so other directors and
        // bosses set by something else are left alone.
        if (NetworkServer.active &&
          teleporter &&
          self == teleporter.bossDirector &&
          !self.HasOverrideBoss() &&
          EclipseStagePool.IsActive(Run.instance) &&
          !(RunArtifactManager.instance && RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.SingleMonsterType))) {
          PickBoss(self, teleporter);
        }
        // orig still runs after the pick so the director uses the override.
        orig(self);
      };
    }

    // Conduit Canyon gets a robot boss when RobotBosses is on; otherwise, from stage 4 on, Alloy Hunter may be rolled when AlloyHunterBoss is on.
    static void PickBoss(CombatDirector bossDirector, TeleporterInteraction teleporter) {
      if (ModSettings.RobotBosses.Value && OnConduitCanyon()) {
        PickRobotBoss(bossDirector, teleporter);
        return;
      }
      if (ModSettings.AlloyHunterBoss.Value && Run.instance.stageClearCount >= Stage4ClearCount) {
        RollAlloyHunter(bossDirector, teleporter);
      }
    }

    // Conduit Canyon: one of four robot bosses, each as likely.
    static void PickRobotBoss(CombatDirector bossDirector, TeleporterInteraction teleporter) {
      // Loaded once and kept for later stages.
      solusControlUnit ??= NewCard(SolusControlUnitAddress);
      solusAmalgamator ??= NewCard(SolusAmalgamatorAddress);
      // Values 0 to 3; the upper bound is exclusive, so the default branch gets one chance in
      // four.
      switch (bossDirector.rng.RangeInt(0, 4)) {
        case 0:
          OverrideWith(bossDirector, solusControlUnit, "Solus Control Unit");
          break;
        case 1:
          // When a boss can't load or spawn, nothing is overridden and the director picks as
          // usual.
          AlloyWorshipUnit.OverrideNextBoss(bossDirector, teleporter);
          break;
        case 2:
          OverrideWith(bossDirector, solusAmalgamator, "Solus Amalgamator");
          break;
        default:
          AlloyHunter.OverrideNextBoss(bossDirector, teleporter);
          break;
      }
    }

    // One chance in one more than the number of champions the boss director could pick here; none if it has no champion.
    static void RollAlloyHunter(CombatDirector bossDirector, TeleporterInteraction teleporter) {
      int champions = 0;
      WeightedSelection<DirectorCard> choices = bossDirector.finalMonsterCardsSelection;
      for (int i = 0; choices != null && i < choices.Count; i++) {
        DirectorCard card = choices.GetChoice(i).value;
        SpawnCard spawnCard = card.GetSpawnCard();
        bool champion = spawnCard.prefab.GetComponent<CharacterMaster>().bodyPrefab.GetComponent<CharacterBody>().isChampion;
        bool forbiddenAsBoss = (spawnCard as CharacterSpawnCard)?.forbiddenAsBoss ?? false;
        if (champion && !forbiddenAsBoss && card.IsAvailable()) {
          champions++;
        }
      }
      // Example: three champions give one chance in four.
      if (champions > 0 && bossDirector.rng.nextNormalizedFloat * (champions + 1) < 1f) {
        AlloyHunter.OverrideNextBoss(bossDirector, teleporter);
      }
    }

    // One of the machines, where it is an option.
    static void OverrideWith(CombatDirector bossDirector, DirectorCard card, string name) {
      // An unavailable card leaves the director's own pick in place.
      if (card.IsAvailable()) {
        bossDirector.OverrideNextBossCard(card, false);
        Log.Info($"Teleporter boss: {name}.");
      }
    }

    // A card with the spawn card at this address, loaded on the spot.
    static DirectorCard NewCard(string address) {
      return new DirectorCard {
        spawnCard = Addressables.LoadAssetAsync<SpawnCard>(address).WaitForCompletion(),
        selectionWeight = 1
      };
    }

    static bool OnConduitCanyon() {
      return AddedMaps.InPlay()?.SceneName == ConduitCanyon;
    }
  }
}
