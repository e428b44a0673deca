// Stand-in for the game's entity states (EntityStates): the state base and the states the plug-in
// hooks, each run by its state machine.
using RoR2;
using UnityEngine;

namespace EntityStates
{
    /// <summary>
    /// OnEnter and OnExit are the only virtual members here, while the game's EntityState also has
    /// update callbacks such as FixedUpdate and Update that its state machine calls each frame.
    /// </summary>
    public class EntityState
    {
        public EntityStateMachine outer;

        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => gameObject ? gameObject.transform : null;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
    }
}

namespace EntityStates.Missions.Goldshores
{
    public sealed class Exit : EntityState
    {
        // Whether the storm's tier lets the portal open, as the game reckons it.
        public bool stormTierValid = true;

        public bool IsValidStormTier() => On.EntityStates.Missions.Goldshores.Exit.Call_IsValidStormTier(self => self.stormTierValid, this);
    }
}

namespace EntityStates.LunarTeleporter
{
    public sealed class IdleToActive : EntityState
    {
        public TeleporterInteraction teleporterInteraction;

        public override void OnExit() => On.EntityStates.LunarTeleporter.IdleToActive.Call_OnExit(self => { }, this);
    }
}

namespace EntityStates.ShrineRebirth
{
    public sealed class RevealRebirthShriine : EntityState
    {
        public bool isEclipse;
        public ShrineRebirthController _shrineController;

        public override void OnEnter() => On.EntityStates.ShrineRebirth.RevealRebirthShriine.Call_OnEnter(self =>
        {
            if (self._shrineController.portalObject) self._shrineController.portalObject.SetActive(true);
        }, this);
    }
}

namespace EntityStates.SolusWing.PostFight
{
    public sealed class SpawnEyePortal : EntityState
    {
        public GameObject exitPortal;

        public override void OnEnter() => On.EntityStates.SolusWing.PostFight.SpawnEyePortal.Call_OnEnter(self =>
            self.exitPortal = new GameObject("EyePortal") { transform = { position = self.transform.position } }, this);
    }
}

namespace EntityStates.TeleporterCatastrophe.DLC4.Teleporter
{
    public sealed class ChargedState : EntityState { }

    public sealed class OverchargingState : EntityState
    {
        public SpawnCard portalSpawnCard;
        public GameObject ritualPortal;

        // Opens the Ritual Portal where it has a card, and moves the teleporter on to its charged
        // state.
        public override void OnExit() => On.EntityStates.TeleporterCatastrophe.DLC4.Teleporter.OverchargingState.Call_OnExit(self =>
        {
            if (self.portalSpawnCard && DirectorCore.instance)
                self.ritualPortal = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(self.portalSpawnCard,
                    new DirectorPlacementRule { position = self.transform.position, minDistance = 10f, maxDistance = 30f }, Run.instance.stageRng));
            self.outer.SetNextState(new ChargedState());
        }, this);
    }
}
