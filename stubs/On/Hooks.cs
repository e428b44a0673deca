// Stand-in for the hook assembly (namespace On): for each hooked method of the game, an event
// that takes a hook, and the delegate types of the hook and of the orig it calls. The game's
// method runs through its hooks: the hook added last is called first, and each orig calls the
// next, down to the method's own body.
using System;
using System.Collections.Generic;

namespace On
{
    public static class HookEndpoints
    {
        static readonly List<Action> clears = new();

        internal static void Track(Action clear)
        {
            lock (clears) clears.Add(clear);
        }

        // Takes every hook off, as a new start of the game would.
        public static void ClearAll()
        {
            lock (clears)
                foreach (var clear in clears) clear();
        }
    }

    public sealed class HookList<THook> where THook : Delegate
    {
        readonly List<THook> hooks = new();

        public HookList() => HookEndpoints.Track(hooks.Clear);

        /// <summary>
        /// Adding a hook here only stores it for the matching Call_ method to run. The real On
        /// events detour the game's method as soon as the handler is added, so every call of that
        /// method passes through it.
        /// </summary>
        public void Add(THook hook) => hooks.Add(hook);
        public void Remove(THook hook) => hooks.Remove(hook);

        // The body wrapped in every hook, the last added outermost.
        public TOrig Chain<TOrig>(TOrig body, Func<THook, TOrig, TOrig> wrap)
        {
            var orig = body;
            foreach (var hook in hooks.ToArray()) orig = wrap(hook, orig);
            return orig;
        }
    }
}

namespace On.RoR2
{
    public static class Run
    {
        public delegate void orig_PickNextStageScene(global::RoR2.Run self, global::RoR2.WeightedSelection<global::RoR2.SceneDef> choices);
        public delegate void hook_PickNextStageScene(orig_PickNextStageScene orig, global::RoR2.Run self, global::RoR2.WeightedSelection<global::RoR2.SceneDef> choices);
        static readonly HookList<hook_PickNextStageScene> PickNextStageSceneHooks = new();
        public static event hook_PickNextStageScene PickNextStageScene { add => PickNextStageSceneHooks.Add(value); remove => PickNextStageSceneHooks.Remove(value); }
        internal static void Call_PickNextStageScene(orig_PickNextStageScene body, global::RoR2.Run self, global::RoR2.WeightedSelection<global::RoR2.SceneDef> choices) =>
            PickNextStageSceneHooks.Chain(body, (hook, orig) => (self, choices) => hook(orig, self, choices))(self, choices);

        public delegate void orig_PickNextStageSceneFromCurrentSceneDestinations(global::RoR2.Run self);
        public delegate void hook_PickNextStageSceneFromCurrentSceneDestinations(orig_PickNextStageSceneFromCurrentSceneDestinations orig, global::RoR2.Run self);
        static readonly HookList<hook_PickNextStageSceneFromCurrentSceneDestinations> PickNextStageSceneFromCurrentSceneDestinationsHooks = new();
        public static event hook_PickNextStageSceneFromCurrentSceneDestinations PickNextStageSceneFromCurrentSceneDestinations { add => PickNextStageSceneFromCurrentSceneDestinationsHooks.Add(value); remove => PickNextStageSceneFromCurrentSceneDestinationsHooks.Remove(value); }
        internal static void Call_PickNextStageSceneFromCurrentSceneDestinations(orig_PickNextStageSceneFromCurrentSceneDestinations body, global::RoR2.Run self) =>
            PickNextStageSceneFromCurrentSceneDestinationsHooks.Chain(body, (hook, orig) => (self) => hook(orig, self))(self);
    }
}

namespace On.RoR2
{
    public static class BazaarController
    {
        public delegate void orig_SetUpSeerStations(global::RoR2.BazaarController self);
        public delegate void hook_SetUpSeerStations(orig_SetUpSeerStations orig, global::RoR2.BazaarController self);
        static readonly HookList<hook_SetUpSeerStations> SetUpSeerStationsHooks = new();
        public static event hook_SetUpSeerStations SetUpSeerStations { add => SetUpSeerStationsHooks.Add(value); remove => SetUpSeerStationsHooks.Remove(value); }
        internal static void Call_SetUpSeerStations(orig_SetUpSeerStations body, global::RoR2.BazaarController self) =>
            SetUpSeerStationsHooks.Chain(body, (hook, orig) => (self) => hook(orig, self))(self);
    }
}

namespace On.RoR2
{
    public static class SceneDirector
    {
        public delegate void orig_Start(global::RoR2.SceneDirector self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.SceneDirector self);
        static readonly HookList<hook_Start> StartHooks = new();
        public static event hook_Start Start { add => StartHooks.Add(value); remove => StartHooks.Remove(value); }
        internal static void Call_Start(orig_Start body, global::RoR2.SceneDirector self) =>
            StartHooks.Chain(body, (hook, orig) => (self) => hook(orig, self))(self);
    }
}

namespace On.RoR2
{
    public static class ClassicStageInfo
    {
        public delegate void orig_RebuildCards(global::RoR2.ClassicStageInfo self, global::RoR2.DirectorCardCategorySelection forcedMonsterCategory, global::RoR2.DirectorCardCategorySelection forcedInteractableCategory);
        public delegate void hook_RebuildCards(orig_RebuildCards orig, global::RoR2.ClassicStageInfo self, global::RoR2.DirectorCardCategorySelection forcedMonsterCategory, global::RoR2.DirectorCardCategorySelection forcedInteractableCategory);
        static readonly HookList<hook_RebuildCards> RebuildCardsHooks = new();
        public static event hook_RebuildCards RebuildCards { add => RebuildCardsHooks.Add(value); remove => RebuildCardsHooks.Remove(value); }
        internal static void Call_RebuildCards(orig_RebuildCards body, global::RoR2.ClassicStageInfo self, global::RoR2.DirectorCardCategorySelection forcedMonsterCategory, global::RoR2.DirectorCardCategorySelection forcedInteractableCategory) =>
            RebuildCardsHooks.Chain(body, (hook, orig) => (self, forcedMonsterCategory, forcedInteractableCategory) => hook(orig, self, forcedMonsterCategory, forcedInteractableCategory))(self, forcedMonsterCategory, forcedInteractableCategory);
    }
}

namespace On.RoR2
{
    public static class VoidStageMissionController
    {
        public delegate void orig_Start(global::RoR2.VoidStageMissionController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.VoidStageMissionController self);
        static readonly HookList<hook_Start> StartHooks = new();
        public static event hook_Start Start { add => StartHooks.Add(value); remove => StartHooks.Remove(value); }
        internal static void Call_Start(orig_Start body, global::RoR2.VoidStageMissionController self) =>
            StartHooks.Chain(body, (hook, orig) => (self) => hook(orig, self))(self);
    }
}

namespace On.RoR2
{
    public static class TeleporterInteraction
    {
        public delegate void orig_Start(global::RoR2.TeleporterInteraction self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.TeleporterInteraction self);
        static readonly HookList<hook_Start> StartHooks = new();
        public static event hook_Start Start { add => StartHooks.Add(value); remove => StartHooks.Remove(value); }
        internal static void Call_Start(orig_Start body, global::RoR2.TeleporterInteraction self) =>
            StartHooks.Chain(body, (hook, orig) => (self) => hook(orig, self))(self);
    }
}

namespace On.RoR2
{
    public static class VultureFightOverride
    {
        public delegate void orig_Start(global::RoR2.VultureFightOverride self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.VultureFightOverride self);
        static readonly HookList<hook_Start> StartHooks = new();
        public static event hook_Start Start { add => StartHooks.Add(value); remove => StartHooks.Remove(value); }
        internal static void Call_Start(orig_Start body, global::RoR2.VultureFightOverride self) =>
            StartHooks.Chain(body, (hook, orig) => (self) => hook(orig, self))(self);
    }
}

namespace On.RoR2
{
    public static class CombatDirector
    {
        public delegate void orig_SetNextSpawnAsBoss(global::RoR2.CombatDirector self);
        public delegate void hook_SetNextSpawnAsBoss(orig_SetNextSpawnAsBoss orig, global::RoR2.CombatDirector self);
        static readonly HookList<hook_SetNextSpawnAsBoss> SetNextSpawnAsBossHooks = new();
        public static event hook_SetNextSpawnAsBoss SetNextSpawnAsBoss { add => SetNextSpawnAsBossHooks.Add(value); remove => SetNextSpawnAsBossHooks.Remove(value); }
        internal static void Call_SetNextSpawnAsBoss(orig_SetNextSpawnAsBoss body, global::RoR2.CombatDirector self) =>
            SetNextSpawnAsBossHooks.Chain(body, (hook, orig) => (self) => hook(orig, self))(self);

        public delegate void orig_HalcyoniteShrineActivation(global::RoR2.CombatDirector self, float monsterCredit, global::RoR2.DirectorCard chosenDirectorCard, int difficultyLevel, global::UnityEngine.Transform shrineTransform);
        public delegate void hook_HalcyoniteShrineActivation(orig_HalcyoniteShrineActivation orig, global::RoR2.CombatDirector self, float monsterCredit, global::RoR2.DirectorCard chosenDirectorCard, int difficultyLevel, global::UnityEngine.Transform shrineTransform);
        static readonly HookList<hook_HalcyoniteShrineActivation> HalcyoniteShrineActivationHooks = new();
        public static event hook_HalcyoniteShrineActivation HalcyoniteShrineActivation { add => HalcyoniteShrineActivationHooks.Add(value); remove => HalcyoniteShrineActivationHooks.Remove(value); }
        internal static void Call_HalcyoniteShrineActivation(orig_HalcyoniteShrineActivation body, global::RoR2.CombatDirector self, float monsterCredit, global::RoR2.DirectorCard chosenDirectorCard, int difficultyLevel, global::UnityEngine.Transform shrineTransform) =>
            HalcyoniteShrineActivationHooks.Chain(body, (hook, orig) => (self, monsterCredit, chosenDirectorCard, difficultyLevel, shrineTransform) => hook(orig, self, monsterCredit, chosenDirectorCard, difficultyLevel, shrineTransform))(self, monsterCredit, chosenDirectorCard, difficultyLevel, shrineTransform);
    }
}

namespace On.RoR2
{
    public static class HalcyoniteShrineInteractable
    {
        public delegate void orig_Awake(global::RoR2.HalcyoniteShrineInteractable self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.HalcyoniteShrineInteractable self);
        static readonly HookList<hook_Awake> AwakeHooks = new();
        public static event hook_Awake Awake { add => AwakeHooks.Add(value); remove => AwakeHooks.Remove(value); }
        internal static void Call_Awake(orig_Awake body, global::RoR2.HalcyoniteShrineInteractable self) =>
            AwakeHooks.Chain(body, (hook, orig) => (self) => hook(orig, self))(self);
    }
}

namespace On.RoR2
{
    public static class PortalSpawner
    {
        public delegate void orig_Start(global::RoR2.PortalSpawner self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.PortalSpawner self);
        static readonly HookList<hook_Start> StartHooks = new();
        public static event hook_Start Start { add => StartHooks.Add(value); remove => StartHooks.Remove(value); }
        internal static void Call_Start(orig_Start body, global::RoR2.PortalSpawner self) =>
            StartHooks.Chain(body, (hook, orig) => (self) => hook(orig, self))(self);

        public delegate void orig_OnWillSpawnUpdated(global::RoR2.PortalSpawner self, bool newValue);
        public delegate void hook_OnWillSpawnUpdated(orig_OnWillSpawnUpdated orig, global::RoR2.PortalSpawner self, bool newValue);
        static readonly HookList<hook_OnWillSpawnUpdated> OnWillSpawnUpdatedHooks = new();
        public static event hook_OnWillSpawnUpdated OnWillSpawnUpdated { add => OnWillSpawnUpdatedHooks.Add(value); remove => OnWillSpawnUpdatedHooks.Remove(value); }
        internal static void Call_OnWillSpawnUpdated(orig_OnWillSpawnUpdated body, global::RoR2.PortalSpawner self, bool newValue) =>
            OnWillSpawnUpdatedHooks.Chain(body, (hook, orig) => (self, newValue) => hook(orig, self, newValue))(self, newValue);
    }
}

namespace On.EntityStates.Missions.Goldshores
{
    public static class Exit
    {
        public delegate bool orig_IsValidStormTier(global::EntityStates.Missions.Goldshores.Exit self);
        public delegate bool hook_IsValidStormTier(orig_IsValidStormTier orig, global::EntityStates.Missions.Goldshores.Exit self);
        static readonly HookList<hook_IsValidStormTier> IsValidStormTierHooks = new();
        public static event hook_IsValidStormTier IsValidStormTier { add => IsValidStormTierHooks.Add(value); remove => IsValidStormTierHooks.Remove(value); }
        internal static bool Call_IsValidStormTier(orig_IsValidStormTier body, global::EntityStates.Missions.Goldshores.Exit self) =>
            IsValidStormTierHooks.Chain(body, (hook, orig) => (self) => hook(orig, self))(self);
    }
}

namespace On.RoR2
{
    public static class FrogController
    {
        public delegate void orig_Pet(global::RoR2.FrogController self, global::RoR2.Interactor interactor);
        public delegate void hook_Pet(orig_Pet orig, global::RoR2.FrogController self, global::RoR2.Interactor interactor);
        static readonly HookList<hook_Pet> PetHooks = new();
        public static event hook_Pet Pet { add => PetHooks.Add(value); remove => PetHooks.Remove(value); }
        internal static void Call_Pet(orig_Pet body, global::RoR2.FrogController self, global::RoR2.Interactor interactor) =>
            PetHooks.Chain(body, (hook, orig) => (self, interactor) => hook(orig, self, interactor))(self, interactor);
    }
}

namespace On.EntityStates.LunarTeleporter
{
    public static class IdleToActive
    {
        public delegate void orig_OnExit(global::EntityStates.LunarTeleporter.IdleToActive self);
        public delegate void hook_OnExit(orig_OnExit orig, global::EntityStates.LunarTeleporter.IdleToActive self);
        static readonly HookList<hook_OnExit> OnExitHooks = new();
        public static event hook_OnExit OnExit { add => OnExitHooks.Add(value); remove => OnExitHooks.Remove(value); }
        internal static void Call_OnExit(orig_OnExit body, global::EntityStates.LunarTeleporter.IdleToActive self) =>
            OnExitHooks.Chain(body, (hook, orig) => (self) => hook(orig, self))(self);
    }
}

namespace On.RoR2
{
    public static class EscapeSequenceController
    {
        public delegate void orig_BeginEscapeSequence(global::RoR2.EscapeSequenceController self);
        public delegate void hook_BeginEscapeSequence(orig_BeginEscapeSequence orig, global::RoR2.EscapeSequenceController self);
        static readonly HookList<hook_BeginEscapeSequence> BeginEscapeSequenceHooks = new();
        public static event hook_BeginEscapeSequence BeginEscapeSequence { add => BeginEscapeSequenceHooks.Add(value); remove => BeginEscapeSequenceHooks.Remove(value); }
        internal static void Call_BeginEscapeSequence(orig_BeginEscapeSequence body, global::RoR2.EscapeSequenceController self) =>
            BeginEscapeSequenceHooks.Chain(body, (hook, orig) => (self) => hook(orig, self))(self);
    }
}

namespace On.RoR2
{
    public static class VoidRaidGauntletController
    {
        public delegate void orig_SpawnOutroPortal(global::RoR2.VoidRaidGauntletController self);
        public delegate void hook_SpawnOutroPortal(orig_SpawnOutroPortal orig, global::RoR2.VoidRaidGauntletController self);
        static readonly HookList<hook_SpawnOutroPortal> SpawnOutroPortalHooks = new();
        public static event hook_SpawnOutroPortal SpawnOutroPortal { add => SpawnOutroPortalHooks.Add(value); remove => SpawnOutroPortalHooks.Remove(value); }
        internal static void Call_SpawnOutroPortal(orig_SpawnOutroPortal body, global::RoR2.VoidRaidGauntletController self) =>
            SpawnOutroPortalHooks.Chain(body, (hook, orig) => (self) => hook(orig, self))(self);
    }
}

namespace On.EntityStates.ShrineRebirth
{
    public static class RevealRebirthShriine
    {
        public delegate void orig_OnEnter(global::EntityStates.ShrineRebirth.RevealRebirthShriine self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.ShrineRebirth.RevealRebirthShriine self);
        static readonly HookList<hook_OnEnter> OnEnterHooks = new();
        public static event hook_OnEnter OnEnter { add => OnEnterHooks.Add(value); remove => OnEnterHooks.Remove(value); }
        internal static void Call_OnEnter(orig_OnEnter body, global::EntityStates.ShrineRebirth.RevealRebirthShriine self) =>
            OnEnterHooks.Chain(body, (hook, orig) => (self) => hook(orig, self))(self);
    }
}

namespace On.RoR2
{
    public static class ChampRushMissionController
    {
        public delegate void orig_CompleteReaperFight(global::RoR2.ChampRushMissionController self);
        public delegate void hook_CompleteReaperFight(orig_CompleteReaperFight orig, global::RoR2.ChampRushMissionController self);
        static readonly HookList<hook_CompleteReaperFight> CompleteReaperFightHooks = new();
        public static event hook_CompleteReaperFight CompleteReaperFight { add => CompleteReaperFightHooks.Add(value); remove => CompleteReaperFightHooks.Remove(value); }
        internal static void Call_CompleteReaperFight(orig_CompleteReaperFight body, global::RoR2.ChampRushMissionController self) =>
            CompleteReaperFightHooks.Chain(body, (hook, orig) => (self) => hook(orig, self))(self);
    }
}

namespace On.EntityStates.SolusWing.PostFight
{
    public static class SpawnEyePortal
    {
        public delegate void orig_OnEnter(global::EntityStates.SolusWing.PostFight.SpawnEyePortal self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.SolusWing.PostFight.SpawnEyePortal self);
        static readonly HookList<hook_OnEnter> OnEnterHooks = new();
        public static event hook_OnEnter OnEnter { add => OnEnterHooks.Add(value); remove => OnEnterHooks.Remove(value); }
        internal static void Call_OnEnter(orig_OnEnter body, global::EntityStates.SolusWing.PostFight.SpawnEyePortal self) =>
            OnEnterHooks.Chain(body, (hook, orig) => (self) => hook(orig, self))(self);
    }
}

namespace On.RoR2
{
    public static class SceneExitController
    {
        public delegate void orig_Begin(global::RoR2.SceneExitController self);
        public delegate void hook_Begin(orig_Begin orig, global::RoR2.SceneExitController self);
        static readonly HookList<hook_Begin> BeginHooks = new();
        public static event hook_Begin Begin { add => BeginHooks.Add(value); remove => BeginHooks.Remove(value); }
        internal static void Call_Begin(orig_Begin body, global::RoR2.SceneExitController self) =>
            BeginHooks.Chain(body, (hook, orig) => (self) => hook(orig, self))(self);
    }
}

namespace On.EntityStates.TeleporterCatastrophe.DLC4.Teleporter
{
    public static class OverchargingState
    {
        public delegate void orig_OnExit(global::EntityStates.TeleporterCatastrophe.DLC4.Teleporter.OverchargingState self);
        public delegate void hook_OnExit(orig_OnExit orig, global::EntityStates.TeleporterCatastrophe.DLC4.Teleporter.OverchargingState self);
        static readonly HookList<hook_OnExit> OnExitHooks = new();
        public static event hook_OnExit OnExit { add => OnExitHooks.Add(value); remove => OnExitHooks.Remove(value); }
        internal static void Call_OnExit(orig_OnExit body, global::EntityStates.TeleporterCatastrophe.DLC4.Teleporter.OverchargingState self) =>
            OnExitHooks.Chain(body, (hook, orig) => (self) => hook(orig, self))(self);
    }
}

namespace On.RoR2
{
    public static class EntityStateMachine
    {
        public delegate void orig_SetNextState(global::RoR2.EntityStateMachine self, global::EntityStates.EntityState newNextState);
        public delegate void hook_SetNextState(orig_SetNextState orig, global::RoR2.EntityStateMachine self, global::EntityStates.EntityState newNextState);
        static readonly HookList<hook_SetNextState> SetNextStateHooks = new();
        public static event hook_SetNextState SetNextState { add => SetNextStateHooks.Add(value); remove => SetNextStateHooks.Remove(value); }
        internal static void Call_SetNextState(orig_SetNextState body, global::RoR2.EntityStateMachine self, global::EntityStates.EntityState newNextState) =>
            SetNextStateHooks.Chain(body, (hook, orig) => (self, newNextState) => hook(orig, self, newNextState))(self, newNextState);
    }
}

namespace On.RoR2
{
    public static class PurchaseInteraction
    {
        public delegate void orig_OnDeserialize(global::RoR2.PurchaseInteraction self, global::UnityEngine.Networking.NetworkReader reader, bool initialState);
        public delegate void hook_OnDeserialize(orig_OnDeserialize orig, global::RoR2.PurchaseInteraction self, global::UnityEngine.Networking.NetworkReader reader, bool initialState);
        static readonly HookList<hook_OnDeserialize> OnDeserializeHooks = new();
        public static event hook_OnDeserialize OnDeserialize { add => OnDeserializeHooks.Add(value); remove => OnDeserializeHooks.Remove(value); }
        internal static void Call_OnDeserialize(orig_OnDeserialize body, global::RoR2.PurchaseInteraction self, global::UnityEngine.Networking.NetworkReader reader, bool initialState) =>
            OnDeserializeHooks.Chain(body, (hook, orig) => (self, reader, initialState) => hook(orig, self, reader, initialState))(self, reader, initialState);
    }
}
