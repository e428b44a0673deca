using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;

namespace EclipseAllMaps {
    /// <summary>
    /// Plugs the Alloy Hunter miniboss into the teleporter boss pool of Eclipse runs: 1 in (champions + 1)
    /// chance replacing a teleporter boss once enough stages are cleared.
    /// Conduit Canyon's vanilla scripted Control Unit fight is also
    /// suppressed so it can never fire there in Eclipse.
    /// </summary>
    internal static class AlloyHunterBoss {
        /// <summary>Scene where the scripted Control Unit + Alloy Hunter fight lives.</summary>
        private const string ConduitCanyon = "conduitcanyon";

        /// <summary>cscVultureHunter spawn card in the DLC3 addressables.</summary>
        private const string AlloyHunterCardAddress = "RoR2/DLC3/VultureHunter/cscVultureHunter.asset";

        /// <summary>Stage clears before the Alloy Hunter can roll (teleporter boss gate).</summary>
        private const int Stage4ClearCount = 3;

        /// <summary>DirectorCard wrapper around the cscVultureHunter spawn card.</summary>
        private static DirectorCard alloyHunter;

        internal static void Init() {
            // Vanilla Control Unit start - suppress it on Eclipse Conduit Canyon.
            On.RoR2.VultureFightOverride.Start += (orig, self) => {
                if (NetworkServer.active
                    && ModSettings.AlloyHunterBoss.Value
                    && AddedMaps.InPlay()?.SceneName == ConduitCanyon) {
                    self.triggerOnStart = false;
                    Log.Info("Conduit Canyon: no scripted Solus Control Unit and Alloy Hunter fight.");
                }
                // orig runs after the flag is cleared so Start reads triggerOnStart as false and
                // never starts the scripted fight.
                orig(self);
            };

            On.RoR2.CombatDirector.SetNextSpawnAsBoss += (orig, self) => {
                if (NetworkServer.active
                    && TeleporterInteraction.instance
                    && self == TeleporterInteraction.instance.bossDirector
                    && !self.HasOverrideBoss()
                    && EclipseStagePool.IsActive(Run.instance)
                    && Run.instance.stageClearCount >= Stage4ClearCount
                    && ModSettings.AlloyHunterBoss.Value) {
                    RollAlloyHunter(self);
                }
                // orig always runs, so the normal boss setup continues whether or not the override
                // was set.
                orig(self);
            };
        }

        /// <summary>1 in (champions + 1) chance to force the next teleporter boss slot to Alloy Hunter.</summary>
        private static void RollAlloyHunter(CombatDirector bossDirector) {
            // The card is built once on first roll and reused for the rest of the session; the
            // blocking load happens only then.
            if (alloyHunter == null) {
                alloyHunter = new DirectorCard {
                    spawnCard = Addressables.LoadAssetAsync<SpawnCard>(AlloyHunterCardAddress).WaitForCompletion(),
                    selectionWeight = 1
                };
            }

            // Skip if the card is unavailable this run.
            if (!alloyHunter.IsAvailable()) {
                // Without this check, a run that cannot use the card would still be forced to
                // spawn it.
                return;
            }

            var championCount = 0;
            var bossCards = bossDirector.finalMonsterCardsSelection;
            // A null selection counts zero champions, which makes the swap certain.
            for (var i = 0; bossCards != null && i < bossCards.Count; i++) {
                var dc = bossCards.GetChoice(i).value;
                var spawnCard = dc.GetSpawnCard();
                var isChampion = spawnCard.prefab.GetComponent<CharacterMaster>()
                    .bodyPrefab.GetComponent<CharacterBody>().isChampion;
                var forbiddenAsBoss = (spawnCard as CharacterSpawnCard)?.forbiddenAsBoss ?? false;
                // Only champions that could really be picked as the boss count, so odds shrink
                // with the real pool size.
                if (isChampion && !forbiddenAsBoss && dc.IsAvailable()) {
                    championCount++;
                }
            }

            // nextNormalizedFloat is in [0,1), so scaling by championCount + 1 and testing below 1
            // passes with probability 1/(championCount + 1); e.g. 3 eligible champions gives 1 in
            // 4, and none gives a certain swap.
            if (bossDirector.rng.nextNormalizedFloat * (championCount + 1) < 1f) {
                bossDirector.OverrideNextBossCard(alloyHunter, false);
                Log.Info($"Teleporter boss: Alloy Hunter (1 in {championCount + 1}).");
            }
        }
    }
}
