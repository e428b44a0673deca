using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using EntityStates.LunarTeleporter;
using EntityStates.ShrineRebirth;
using EntityStates.SolusWing.PostFight;
using EntityStates.TeleporterCatastrophe.DLC4.Teleporter;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace EclipseAllMaps {

  // On stage 5 of an Eclipse run the Primordial Teleporter leads to a random final stage, each
  // visited once before the rotation starts over, never repeating the one just left. The escape
  // from Commencement and the outro of the Planetarium open a portal to the next loop; Prime
  // Meridian, the Solus Wing and the Soulbound Threshold raise an altar that ends the run with
  // their vanilla ending.
  internal static class FinalStage {

    /// <summary>
    /// The destination that marks a teleporter as the Primordial Teleporter; only its exit is
    /// redirected.
    /// </summary>
    private const string Commencement = "moon2";

    // The Soulbound Threshold, whose monsters are made tougher when it is the final stage.
    private const string SoulboundThreshold = "champrush";

    // The portal to the next loop, placed beside where a finale was reached.
    private const string LoopPortalAddress = "RoR2/DLC2/iscDestinationPortal.asset";
    /// <summary>
    /// Placement distance band around the finale spot; a second, wider try reaches out to 40.
    /// </summary>
    private const float BesideMin = 10f;
    private const float BesideMax = 18f;

    // Who the Soulbound Threshold sends, and the bonus health of the Anima Harvester and of
    // every other monster there.
    private const string AnimaHarvesterBody = "ReaperBoss";
    /// <summary>
    /// Given as that many PercentMaxHealth items, so these counts are both item stacks and the
    /// stated percentages.
    /// </summary>
    private const int AnimaHarvesterHealthPercent = 80;
    private const int SoulboundThresholdMonsterHealthPercent = 60;

    // The portal card, and the end altar with the ending it concludes the run with.
    private static SpawnCard loopPortalCard;
    /// <summary>
    /// Only the altar raised last is remembered; the Begin hook ends the run only for that exit and
    /// only while both are set.
    /// </summary>
    private static SceneExitController endExit;
    private static GameEndingDef endExitEnding;

    // The scene last stood on, for not repeating it when the whole rotation has been seen.
    private static string lastVisited;

    internal static void Init() {
      // After orig, so the exit's destination is already Commencement and can be swapped. Host
      // only, since the host decides where the exit leads.
      On.RoR2.TeleporterInteraction.Start += (orig, self) => {
        orig(self);
        var exit = self.sceneExitController;
        if (NetworkServer.active && EclipseStagePool.IsActive(Run.instance) && exit
            && exit.destinationScene && exit.destinationScene.cachedName == Commencement && OnStageFive()) {
          PickFinalStage(exit);
        }
      };

      // The Primordial Teleporter being switched on, with the destination already chosen: the
      // announcement of where the way out leads.
      On.EntityStates.LunarTeleporter.IdleToActive.OnExit += (orig, self) => {
        orig(self);
        // A state without a teleporter gives no destination, and nothing is announced.
        var destination = self.teleporterInteraction ? self.teleporterInteraction.sceneExitController.destinationScene : null;
        if (NetworkServer.active && destination && EclipseStagePool.IsActive(Run.instance) && OnStageFive()) {
          // The announcement is broadcast only when the destination is one of the final stages, so
          // it is skipped when the exit still leads to Commencement.
          foreach (var (scene, line) in FinalStages) {
            if (scene == destination.cachedName) {
              Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = $"<style=cWorldEvent>{line}</style>" });
            }
          }
        }
      };

      // Each final stage is marked visited as it begins.
      Stage.onServerStageBegin += stage => MarkVisited();

      // The escape from Commencement and the outro of the Planetarium open the portal to the
      // next loop.
      On.RoR2.EscapeSequenceController.BeginEscapeSequence += (orig, self) => {
        orig(self);
        if (NetworkServer.active && EclipseStagePool.IsActive(Run.instance)) {
          // The escape's frog spawner marks the spot; without it, the controller's own position is
          // used.
          var opener = self.transform.Find("EscapeSequenceObjects/FrogSpawner");
          OpenLoopPortal(opener ? opener.position : self.transform.position);
        }
      };
      On.RoR2.VoidRaidGauntletController.SpawnOutroPortal += (orig, self) => {
        orig(self);
        if (NetworkServer.active && EclipseStagePool.IsActive(Run.instance)) {
          if (self.currentDonut?.returnPoint) {
            // The Planetarium's own outro exit, if it is already placed, otherwise the return
            // point of the current donut.
            OpenLoopPortal(ExitPosition(exit => exit.destinationScene && exit.destinationScene.cachedName == "voidoutro",
              self.currentDonut.returnPoint.position));
          }
        }
      };

      // The other finales raise the altar that ends the run with their own ending.
      On.EntityStates.ShrineRebirth.RevealRebirthShriine.OnEnter += (orig, self) => {
        orig(self);
        if (NetworkServer.active && self.isEclipse && EclipseStagePool.IsActive(Run.instance) && IsFinalStage()) {
          var portal = self._shrineController.portalObject;
          OpenEndAltar((portal ? portal.transform : self.transform).position, DLC2Content.GameEndings.RebirthEndingDef, "The storm falls silent..");
        }
      };
      On.RoR2.ChampRushMissionController.CompleteReaperFight += (orig, self) => {
        orig(self);
        // Only once the Anima Harvester was actually spawned, and only at Eclipse difficulty.
        if (NetworkServer.active && self.reaperSpawned && Run.instance.selectedDifficulty >= DifficultyIndex.Eclipse1
            && EclipseStagePool.IsActive(Run.instance) && IsFinalStage()) {
          OpenEndAltar(ExitPosition(exit => exit.name.StartsWith("ChampRushExitPortal"), self.transform.position),
            DLC4Content.GameEndings.CRSacrificeEndingGood, "The scales are balanced..");
        }
      };
      On.EntityStates.SolusWing.PostFight.SpawnEyePortal.OnEnter += (orig, self) => {
        orig(self);
        if (NetworkServer.active && EclipseStagePool.IsActive(Run.instance) && IsFinalStage()) {
          OpenEndAltar((self.exitPortal ? self.exitPortal.transform : self.transform).position,
            DLC3Content.GameEndings.DecompileEnding, "Connection terminated..");
        }
      };

      // Touching the end altar ends the run with its ending.
      On.RoR2.SceneExitController.Begin += (orig, self) => {
        // Runs before orig, while the exit is still Idle, so only the first touch of the altar
        // begins the game over.
        if (NetworkServer.active && self == endExit && endExitEnding && self.exitState == SceneExitController.ExitState.Idle) {
          Log.Info($"The end altar ends the run: {endExitEnding.cachedName}.");
          Run.instance.BeginGameOver(endExitEnding);
        }
        orig(self);
      };

      // On the Soulbound Threshold as a final stage, the Anima Harvester gets 80% more health
      // and every other monster 60%.
      CharacterBody.onBodyStartGlobal += body => {
        if (NetworkServer.active && body.teamComponent.teamIndex == TeamIndex.Monster && body.inventory
            && EclipseStagePool.IsActive(Run.instance) && SceneCatalog.mostRecentSceneDef.cachedName == SoulboundThreshold
            && IsFinalStage() && body.inventory.GetItemCountPermanent(RoR2Content.Items.PercentMaxHealth) == 0) {
          var anima = body.name.StartsWith(AnimaHarvesterBody);
          body.inventory.GiveItemPermanent(RoR2Content.Items.PercentMaxHealth,
            anima ? AnimaHarvesterHealthPercent : SoulboundThresholdMonsterHealthPercent);
          if (anima) {
            Log.Info($"Soulbound Threshold: {body.name} at {AnimaHarvesterHealthPercent}% health, its monsters at {SoulboundThresholdMonsterHealthPercent}%.");
          }
        }
      };

      // The Shrine of Descent opens no portal to the Soulbound Threshold, and its teleporter
      // stays usable after the catastrophe.
      On.EntityStates.TeleporterCatastrophe.DLC4.Teleporter.OverchargingState.OnExit += (orig, self) => {
        if (NetworkServer.active && EclipseStagePool.IsActive(Run.instance)) {
          // Cleared before orig, so the state has no portal card to spawn as it exits.
          self.portalSpawnCard = null;
          Log.Info("Shrine of Descent: no Ritual Portal to Soulbound Threshold.");
        }
        orig(self);
      };
      On.RoR2.EntityStateMachine.SetNextState += (orig, self, newNextState) => {
        // The type test comes first because this hook sees every state change of every machine.
        // The always-interactable charged state replaces the normal one, and the karma event is
        // raised here.
        if (newNextState is ChargedState && NetworkServer.active && EclipseStagePool.IsActive(Run.instance)) {
          Util.KarmaEventTrigger("SurviveMajorCatastrophe");
          newNextState = new TeleporterInteraction.ChargedStateAlwaysInteractable();
          Log.Info("Shrine of Descent: the teleporter stays usable.");
        }
        orig(self, newNextState);
      };
    }

    /// <summary>
    /// Scene names must match SceneDef.cachedName; the line is broadcast when the Primordial
    /// Teleporter leads there.
    /// </summary>
    private static readonly (string scene, string line)[] FinalStages = {
      ("moon2", "You dream of a king, ruling over nothing."),
      ("voidraid", "You dream of stars, drowning in the dark."),
      ("meridian", "You dream of thunder, and a forsaken heir."),
      ("solutionalhaunt", "You dream of steel wings, and an unblinking eye."),
      ("champrush", "You dream of scales, tipped askew."),
    };

    // Stage 5, or Void Locus standing in for it.
    internal static bool OnStageFive() => SceneCatalog.mostRecentSceneDef.stageOrder == 5 || AddedMaps.InPlay()?.SceneName == "voidstage";

    // The first stage of a loop after at least one clear: where a final stage sits.
    private static bool IsFinalStage() => Run.instance.stageClearCount > 0 && Run.instance.stageClearCountInCurrentLoop == 0;

    // Where the teleporter goes: first one of the final stages not seen this run, or another
    // one again after they have all been seen, never the one just left when there are several.
    private static void PickFinalStage(SceneExitController exit) {
      var run = Run.instance;
      var remaining = new List<SceneDef>();
      foreach (var (scene, _) in FinalStages) {
        var choice = SceneCatalog.FindSceneDef(scene);
        // A final stage is a candidate only if it exists in the catalog, the run may pick it, and
        // it is switched on in the settings.
        if (choice && run.CanPickStage(choice) && StageMaps.IsEnabled(choice)) remaining.Add(choice);
      }
      // Returning without a choice leaves the destination as Commencement.
      if (remaining.Count == 0) {
        Log.Warning("Every final stage is switched off, so the Primordial Teleporter leads to Commencement.");
        return;
      }
      var unseen = remaining.FindAll(choice => !run.GetEventFlag(VisitedFlag(choice.cachedName)));
      if (unseen.Count == 0) {
        // Once every candidate is seen, their flags are cleared so the next round starts fresh.
        // With more than one candidate, the stage just left is excluded, which can never empty the
        // list. Example: candidates moon2 and meridian, last meridian, so moon2.
        remaining.ForEach(choice => run.ResetEventFlag(VisitedFlag(choice.cachedName)));
        unseen = remaining.Count > 1 ? remaining.FindAll(choice => choice.cachedName != lastVisited) : remaining;
      }
      // RangeInt excludes the upper bound, giving an index from 0 to Count - 1, drawn from the
      // run's stage rng.
      exit.destinationScene = unseen[run.nextStageRng.RangeInt(0, unseen.Count)];
      Log.Info($"{SceneCatalog.mostRecentSceneDef.cachedName}: the Primordial Teleporter leads to {exit.destinationScene.cachedName} (one of {string.Join(", ", unseen.Select(choice => choice.cachedName))}).");
    }

    // Remembering where the stage began: the visited stage, and what it was so the next one
    // can avoid it. Only the final stages are remembered.
    private static void MarkVisited() {
      // With no scene def, scene stays null, matches no final stage, and nothing is marked.
      var scene = SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.cachedName : null;
      // Only on the first stage of a loop, so a final-stage scene met elsewhere is neither flagged
      // nor avoided.
      if (EclipseStagePool.IsActive(Run.instance) && IsFinalStage() && FinalStages.Any(finalStage => finalStage.scene == scene)) {
        Run.instance.SetEventFlag(VisitedFlag(scene));
        lastVisited = scene;
      }
    }

    /// <summary>
    /// Run event flag per scene, e.g. "EclipseAllMaps.FinalStageReached.moon2".
    /// </summary>
    private static string VisitedFlag(string scene) => $"EclipseAllMaps.FinalStageReached.{scene}";

    // Where an exit that is already on the map sits, otherwise the fallback.
    private static Vector3 ExitPosition(Func<SceneExitController, bool> match, Vector3 fallback) {
      // The first tracked exit that matches; with none, the fallback position is used.
      var exit = InstanceTracker.GetInstancesList<SceneExitController>().FirstOrDefault(match);
      return exit ? exit.transform.position : fallback;
    }

    // The portal that keeps the next loop open, beside wherever the finale was reached.
    private static void OpenLoopPortal(Vector3 position) {
      // The next stage is picked before the portal is placed, even if placing it then fails.
      AddedMapProgression.PickStageOne(Run.instance);
      // Loaded once on first use, blocking until done, and cached for later finales.
      loopPortalCard ??= Addressables.LoadAssetAsync<SpawnCard>(LoopPortalAddress).WaitForCompletion();
      var portal = SpawnBeside(loopPortalCard, position);
      if (!portal || !portal.TryGetComponent(out SceneExitController exit)) {
        Log.Warning("Could not place the Destination Portal to stage 1.");
        return;
      }
      // The trip through this portal does not advance the stage number.
      exit.doNotIncrementStageNumber = true;
      Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<style=cWorldEvent>A Destination Portal opens: it leads on to the next loop.</style>" });
      Log.Info($"{SceneCatalog.mostRecentSceneDef.cachedName}: a Destination Portal to {Run.instance.nextStageScene?.cachedName}.");
    }

    // The altar that ends the run in the vanilla way, with the given ending.
    private static void OpenEndAltar(Vector3 position, GameEndingDef ending, string aftermath) {
      var altar = SpawnBeside(EndAltar.SpawnCard, position);
      if (!ending || !altar) {
        Log.Warning("Could not place the altar that ends the run.");
        return;
      }
      endExit = EndAltar.SetUp(altar);
      endExitEnding = ending;
      Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = $"<style=cWorldEvent>{aftermath} An altar rises.. touch it, and let your journey end.</style>" });
      Log.Info($"{SceneCatalog.mostRecentSceneDef.cachedName}: an altar that ends the run ({ending.cachedName}).");
    }

    // Beside the spot, otherwise a looser one, and none at all when the stage has no
    // navigable surface nearby.
    private static GameObject SpawnBeside(SpawnCard card, Vector3 position) {
      if (!card) return null;
      // First the tight band of 10 to 18, then 10 to 40 if nothing fit.
      foreach (var maxDistance in new[] { BesideMax, 40f }) {
        var placement = new DirectorPlacementRule {
          placementMode = DirectorPlacementRule.PlacementMode.NearestNode,
          minDistance = BesideMin,
          maxDistance = maxDistance,
          position = position,
        };
        // Each try draws a fresh seed from the stage rng, advancing it.
        var spawned = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card, placement, new Xoroshiro128Plus(Run.instance.stageRng.nextUlong)));
        if (spawned) return spawned;
      }
      return null;
    }
  }
}
