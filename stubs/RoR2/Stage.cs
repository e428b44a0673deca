// Stand-in for the game's stage objects (RoR2): the stage, its teleporter and exits, its
// missions, portals, shrines, the Bazaar, the frog, chat and the other pieces the plug-in hooks.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
    public sealed class Stage : MonoBehaviour
    {
        // Raised on the host as a stage begins.
        public static Action<Stage> onServerStageBegin;

        // The game loads a scene: it becomes the most recent scene and its stage begins.
        public static Stage Begin(SceneDef scene)
        {
            SceneCatalog.mostRecentSceneDef = scene;
            var stage = new GameObject("Stage").AddComponent<Stage>();
            if (NetworkServer.active) onServerStageBegin?.Invoke(stage);
            return stage;
        }
    }

    public static class InstanceTracker
    {
        static readonly Dictionary<Type, List<Component>> instances = new();

        internal static void Add(Component instance)
        {
            if (!instances.TryGetValue(instance.GetType(), out var list)) instances[instance.GetType()] = list = new List<Component>();
            list.Add(instance);
        }

        internal static void Clear() => instances.Clear();

        /// <summary>
        /// Gives a new list with destroyed entries left out, whereas RoR2 returns its own live
        /// list, from which instances remove themselves when disabled.
        /// </summary>
        public static List<T> GetInstancesList<T>() where T : Component =>
            instances.TryGetValue(typeof(T), out var list) ? list.Where(instance => instance).Cast<T>().ToList() : new List<T>();
    }

    public sealed class SceneExitController : MonoBehaviour
    {
        public enum ExitState { Idle, ExtractExp, TeleportOut, Finished }

        public bool useRunNextStageScene;
        public bool isAlternatePath;
        public bool doNotIncrementStageNumber;
        public SceneDef destinationScene;
        public ExitState exitState;

        // Where the exit leads: the run's next stage, or its own destination.
        public SceneDef destination => useRunNextStageScene ? Run.instance.nextStageScene : destinationScene;

        internal override void Attached() => InstanceTracker.Add(this);

        public void Begin() => On.RoR2.SceneExitController.Call_Begin(self =>
        {
            if (self.exitState == ExitState.Idle) self.exitState = ExitState.ExtractExp;
        }, this);
    }

    public sealed class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }

        public SceneExitController sceneExitController;
        public CombatDirector bossDirector;
        public int shrineBonusStacks;
        public int hexBonusStacks;

        internal override void Attached() => instance = this;

        internal static void ClearInstance() => instance = null;

        public void Start() => On.RoR2.TeleporterInteraction.Call_Start(self =>
        {
            self.sceneExitController = self.GetComponent<SceneExitController>();
            self.bossDirector = self.GetComponent<CombatDirector>();
        }, this);

        public sealed class ChargedStateAlwaysInteractable : EntityState { }
    }

    public sealed class VoidStageMissionController : MonoBehaviour
    {
        public int batteryCount = 3;
        // The Deep Void Signals placed.
        public readonly List<GameObject> batteries = new();

        public void Start() => On.RoR2.VoidStageMissionController.Call_Start(self =>
        {
            for (int i = 0; i < self.batteryCount; i++) self.batteries.Add(new GameObject("DeepVoidSignal"));
        }, this);
    }

    public sealed class VultureFightOverride : MonoBehaviour
    {
        public bool triggerOnStart = true;
        public bool fightStarted;

        public void Start() => On.RoR2.VultureFightOverride.Call_Start(self =>
        {
            if (self.triggerOnStart) self.fightStarted = true;
        }, this);
    }

    public sealed class RunArtifactManager : MonoBehaviour
    {
        public static RunArtifactManager instance { get; private set; }

        public readonly HashSet<ArtifactDef> enabledArtifacts = new();

        internal override void Attached() => instance = this;

        internal static void ClearInstance() => instance = null;

        public bool IsArtifactEnabled(ArtifactDef artifactDef) => enabledArtifacts.Contains(artifactDef);
    }

    public sealed class HalcyoniteShrineInteractable : MonoBehaviour
    {
        // What a shrine's monster waves start with, by its difficulty.
        public float baseMonsterCredit = 100f;
        public float monsterCredit;

        public void Awake() => On.RoR2.HalcyoniteShrineInteractable.Call_Awake(self => self.monsterCredit = self.baseMonsterCredit, this);
    }

    public sealed class PortalSpawner : MonoBehaviour
    {
        public InteractableSpawnCard portalSpawnCard;
        public float spawnChance = 1f;
        // Whether the portal will spawn.
        public bool willSpawn;

        public InteractableSpawnCard PortalSpawnCard => portalSpawnCard;

        public void Start() => On.RoR2.PortalSpawner.Call_Start(self =>
            self.OnWillSpawnUpdated(Run.instance.stageRng.nextNormalizedFloat < self.spawnChance), this);

        public void OnWillSpawnUpdated(bool newValue) => On.RoR2.PortalSpawner.Call_OnWillSpawnUpdated((self, value) => self.willSpawn = value, this, newValue);
    }

    public sealed class Interactor : MonoBehaviour { }

    public sealed class FrogController : MonoBehaviour
    {
        public int petCount;
        public int maxPets = 10;

        public void Pet(Interactor interactor) => On.RoR2.FrogController.Call_Pet((self, by) =>
        {
            if (self.petCount < self.maxPets) self.petCount++;
        }, this, interactor);
    }

    public sealed class BazaarController : MonoBehaviour
    {
        [Serializable]
        public struct SeerSceneOverride
        {
            public SceneDef sceneDef;
        }

        public SeerSceneOverride[] seerSceneOverrides = Array.Empty<SeerSceneOverride>();
        // The scenes the Lunar Seers offer.
        public readonly List<SceneDef> seerScenes = new();

        public void SetUpSeerStations() => On.RoR2.BazaarController.Call_SetUpSeerStations(self =>
        {
            var run = Run.instance;
            int stage = run.nextStageScene.stageOrder;
            self.seerScenes.Clear();
            self.seerScenes.AddRange(SceneCatalog.allSceneDefs.Where(scene => scene.stageOrder == stage && run.CanPickStage(scene) && !scene.filterOutOfBazaar));
            self.seerScenes.AddRange(self.seerSceneOverrides.Select(seerOverride => seerOverride.sceneDef).Where(scene => scene));
        }, this);
    }

    public abstract class ChatMessageBase { }

    public static class Chat
    {
        public sealed class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
        }

        // Every message broadcast.
        public static readonly List<ChatMessageBase> log = new();

        public static void SendBroadcastChat(ChatMessageBase message)
        {
            // Only records and prints the message, whereas the game sends the broadcast to every
            // client's chat.
            log.Add(message);
            System.Console.WriteLine($"[Chat] {(message as SimpleChatMessage)?.baseToken}");
        }
    }

    public static class Util
    {
        // The karma events raised.
        public static readonly List<string> karmaEvents = new();

        public static void KarmaEventTrigger(string eventName) => karmaEvents.Add(eventName);
    }

    public sealed class EntityStateMachine : MonoBehaviour
    {
        public EntityState state;

        public void SetNextState(EntityState newNextState) => On.RoR2.EntityStateMachine.Call_SetNextState((self, next) =>
        {
            // Switches state at once, whereas in RoR2 SetNextState only queues the state and the
            // machine enters it on its next update.
            next.outer = self;
            self.state = next;
        }, this, newNextState);
    }

    public sealed class EscapeSequenceController : MonoBehaviour
    {
        public bool escaping;

        public void BeginEscapeSequence() => On.RoR2.EscapeSequenceController.Call_BeginEscapeSequence(self => self.escaping = true, this);
    }

    public sealed class VoidRaidGauntletController : MonoBehaviour
    {
        public sealed class DonutInfo
        {
            public Transform returnPoint;
        }

        public DonutInfo currentDonut;

        // Places the outro exit, leading to voidoutro, at the current donut's return point.
        public void SpawnOutroPortal() => On.RoR2.VoidRaidGauntletController.Call_SpawnOutroPortal(self =>
        {
            var exit = new GameObject("VoidOutroPortal").AddComponent<SceneExitController>();
            exit.destinationScene = SceneCatalog.FindSceneDef("voidoutro");
            exit.transform.position = self.currentDonut?.returnPoint ? self.currentDonut.returnPoint.position + new Vector3(0f, 0f, 5f) : self.transform.position;
        }, this);
    }

    public sealed class ChampRushMissionController : MonoBehaviour
    {
        public bool reaperSpawned;
        public bool reaperFightComplete;

        public void CompleteReaperFight() => On.RoR2.ChampRushMissionController.Call_CompleteReaperFight(self => self.reaperFightComplete = true, this);
    }

    public sealed class ShrineRebirthController : MonoBehaviour
    {
        public GameObject portalObject;
    }

    public enum CostTypeIndex { None, Money, PercentHealth, LunarCoin }

    public sealed class PurchaseEvent : UnityEvent<Interactor> { }

    public sealed class PurchaseInteraction : MonoBehaviour
    {
        public string displayNameToken;
        public string contextToken;
        public CostTypeIndex costType = CostTypeIndex.Money;
        public int cost;
        public bool available = true;
        public PurchaseEvent onPurchase = new();

        public string NetworkdisplayNameToken { get => displayNameToken; set => displayNameToken = value; }
        public string NetworkcontextToken { get => contextToken; set => contextToken = value; }
        public CostTypeIndex NetworkcostType { get => costType; set => costType = value; }
        public int Networkcost { get => cost; set => cost = value; }

        public void SetAvailable(bool newAvailable) => available = newAvailable;

        // A player uses it: it is bought when it is available.
        public void OnInteractionBegin(Interactor activator)
        {
            // Invokes onPurchase whenever the interaction is available. The game also checks that
            // the activator can afford the cost and then takes it; this stub does neither.
            if (available) onPurchase.Invoke(activator);
        }

        public void OnSerialize(NetworkWriter writer, bool initialState)
        {
            writer.Write(displayNameToken);
            writer.Write(contextToken);
            writer.Write((int)costType);
            writer.Write(cost);
            writer.Write(available);
        }

        public void OnDeserialize(NetworkReader reader, bool initialState) => On.RoR2.PurchaseInteraction.Call_OnDeserialize((self, from, initial) =>
        {
            self.displayNameToken = from.ReadString();
            self.contextToken = from.ReadString();
            self.costType = (CostTypeIndex)from.ReadInt32();
            self.cost = from.ReadInt32();
            self.available = from.ReadBoolean();
        }, this, reader, initialState);
    }

    public sealed class EntityLocator : MonoBehaviour
    {
        public GameObject entity;
    }

    public sealed class Highlight : MonoBehaviour
    {
        public Renderer targetRenderer;
    }

    public sealed class GenericDisplayNameProvider : MonoBehaviour
    {
        public string displayToken;
    }

    public struct LayerIndex
    {
        public int intVal;

        public static readonly LayerIndex world = new() { intVal = 11 };
    }
}

namespace RoR2.EntityLogic
{
    // Stand-in: the namespace of the game's logic components, of which the plug-in names none.
    public sealed class DelayedEvent : UnityEngine.MonoBehaviour { }
}
