// Stand-in for the game's run and scene catalog (RoR2): the running run with its stage count,
// event flags and next-stage pick, the scene definitions and catalog, weighted selections, the
// game's random generator, its console variables and language strings.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum StageOrder { Normal, Random }

    public enum DifficultyIndex { Easy, Normal, Hard, Eclipse1, Eclipse2, Eclipse3, Eclipse4, Eclipse5, Eclipse6, Eclipse7, Eclipse8 }

    public sealed class RuleBook
    {
        public StageOrder stageOrder = StageOrder.Normal;
    }

    public class Run : MonoBehaviour
    {
        public const int StagesPerLoop = 5;

        public static Run instance { get; private set; }

        // Raised on the host as the run makes a player's master for the first time.
        public static Action<Run, PlayerCharacterMasterController> onPlayerFirstCreatedServer;

        readonly HashSet<string> eventFlags = new();

        public RuleBook ruleBook = new();
        public SceneDef nextStageScene;
        public int stageClearCount;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Eclipse1;
        public Xoroshiro128Plus nextStageRng = new(1UL);
        public Xoroshiro128Plus stageRng = new(2UL);
        // The expansions this run has on; a scene or card that needs another cannot be picked.
        public readonly HashSet<ExpansionDef> enabledExpansions = new();
        // The ending the run was ended with, and how often it was ended.
        public GameEndingDef gameOverEnding;
        public int gameOverCount;

        public int loopClearCount => stageClearCount / StagesPerLoop;
        public int stageClearCountInCurrentLoop => stageClearCount % StagesPerLoop;

        internal override void Attached() => instance = this;

        internal static void ClearInstance() => instance = null;

        public bool IsExpansionEnabled(ExpansionDef expansion) => !expansion || enabledExpansions.Contains(expansion);

        public bool CanPickStage(SceneDef sceneDef) => sceneDef && IsExpansionEnabled(sceneDef.requiredExpansion);

        public void PickNextStageScene(WeightedSelection<SceneDef> choices) =>
            On.RoR2.Run.Call_PickNextStageScene((self, c) => self.PickNextStageSceneOrig(c), this, choices);

        void PickNextStageSceneOrig(WeightedSelection<SceneDef> choices)
        {
            // This stub always draws from the given choices with nextStageRng and ignores the rule
            // book's stage order, unlike the game, which picks from all valid stages when the
            // order is Random.
            if (choices.Count == 0) return;
            nextStageScene = choices.Evaluate(nextStageRng.nextNormalizedFloat);
        }

        public void PickNextStageSceneFromCurrentSceneDestinations() =>
            On.RoR2.Run.Call_PickNextStageSceneFromCurrentSceneDestinations(self =>
            {
                var choices = new WeightedSelection<SceneDef>();
                SceneCatalog.mostRecentSceneDef.AddDestinationsToWeightedSelection(choices, self.CanPickStage);
                self.PickNextStageScene(choices);
            }, this);

        public bool GetEventFlag(string name) => eventFlags.Contains(name);
        public void SetEventFlag(string name) => eventFlags.Add(name);
        public void ResetEventFlag(string name) => eventFlags.Remove(name);

        public void BeginGameOver(GameEndingDef gameEndingDef)
        {
            // The stub only records the ending and counts the call, unlike the game, which starts
            // the host's game-over sequence here.
            gameOverEnding = gameEndingDef;
            gameOverCount++;
        }

        // The run makes a player: its master with an inventory, raising the first-created event
        // on the host.
        public PlayerCharacterMasterController CreatePlayer()
        {
            var masterObject = new GameObject("PlayerMaster");
            masterObject.AddComponent<Inventory>();
            masterObject.AddComponent<CharacterMaster>();
            var player = masterObject.AddComponent<PlayerCharacterMasterController>();
            if (NetworkServer.active) onPlayerFirstCreatedServer?.Invoke(this, player);
            return player;
        }
    }

    public sealed class EclipseRun : Run { }

    public sealed class SceneDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
        public int stageOrder;
        public SceneDef loopedSceneDef;
        public bool filterOutOfBazaar;
        public ExpansionDef requiredExpansion;
        // The scenes the stage leads on to.
        public SceneDef[] destinations = Array.Empty<SceneDef>();

        public void AddDestinationsToWeightedSelection(WeightedSelection<SceneDef> dest, Func<SceneDef, bool> canAdd)
        {
            // Every destination goes in with weight 1 here, unlike the game, where a scene's
            // destinations carry their own weights.
            foreach (var destination in destinations)
                if (canAdd == null || canAdd(destination)) dest.AddChoice(destination, 1f);
        }
    }

    public sealed class ResourceAvailability
    {
        readonly List<Action> waiting = new();

        public bool available { get; private set; }

        public void CallWhenAvailable(Action callback)
        {
            if (available) callback();
            else waiting.Add(callback);
        }

        public void MakeAvailable()
        {
            available = true;
            var calls = waiting.ToArray();
            waiting.Clear();
            foreach (var call in calls) call();
        }

        internal void Reset()
        {
            available = false;
            waiting.Clear();
        }
    }

    public static class SceneCatalog
    {
        static SceneDef[] sceneDefs = Array.Empty<SceneDef>();

        public static ResourceAvailability availability { get; } = new();
        public static IEnumerable<SceneDef> allSceneDefs => sceneDefs;
        public static SceneDef mostRecentSceneDef { get; set; }

        // The game fills the catalog as it loads, then makes it available.
        public static void SetSceneDefs(params SceneDef[] defs)
        {
            sceneDefs = defs;
            availability.MakeAvailable();
        }

        public static SceneDef FindSceneDef(string sceneName) => sceneDefs.FirstOrDefault(def => def.cachedName == sceneName);

        internal static void Reset()
        {
            sceneDefs = Array.Empty<SceneDef>();
            mostRecentSceneDef = null;
            availability.Reset();
        }
    }

    public class WeightedSelection<T>
    {
        public struct ChoiceInfo
        {
            public T value;
            public float weight;
        }

        readonly List<ChoiceInfo> choices;

        public WeightedSelection(int capacity = 8) => choices = new List<ChoiceInfo>(capacity);

        public int Count => choices.Count;

        public void AddChoice(T value, float weight) => choices.Add(new ChoiceInfo { value = value, weight = weight });
        public ChoiceInfo GetChoice(int i) => choices[i];
        public void Clear() => choices.Clear();
        public float GetTotalWeight() => choices.Sum(choice => choice.weight);

        // The choice a number from 0 to 1 lands on, each taking its share of the total weight.
        public T Evaluate(float normalizedIndex)
        {
            float at = normalizedIndex * GetTotalWeight();
            foreach (var choice in choices)
            {
                if (at < choice.weight) return choice.value;
                at -= choice.weight;
            }
            return choices.Last(choice => choice.weight > 0).value;
        }
    }

    // The game's random generator, xoroshiro128+ seeded through splitmix64.
    public sealed class Xoroshiro128Plus
    {
        ulong state0, state1;

        public Xoroshiro128Plus(ulong seed)
        {
            ulong SplitMix()
            {
                seed += 0x9E3779B97F4A7C15UL;
                ulong z = seed;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                return z ^ (z >> 31);
            }
            state0 = SplitMix();
            state1 = SplitMix();
        }

        public ulong nextUlong
        {
            get
            {
                ulong s0 = state0, s1 = state1, result = s0 + s1;
                s1 ^= s0;
                state0 = (s0 << 55 | s0 >> 9) ^ s1 ^ (s1 << 14);
                state1 = s1 << 36 | s1 >> 28;
                return result;
            }
        }

        public float nextNormalizedFloat => (nextUlong >> 40) / (float)(1UL << 24);

        public int RangeInt(int minInclusive, int maxExclusive) =>
            minInclusive + (int)(nextUlong % (ulong)(maxExclusive - minInclusive));
    }

    public class BaseConVar
    {
        public string value = "";
        public string GetString() => value;
    }

    public sealed class Console : MonoBehaviour
    {
        public static Console instance { get; set; }

        public readonly Dictionary<string, BaseConVar> conVars = new();

        public BaseConVar FindConVar(string name) => conVars.TryGetValue(name, out var conVar) ? conVar : null;
    }

    public static class Language
    {
        public static readonly Dictionary<string, string> strings = new();

        public static string GetString(string token) => token != null && strings.TryGetValue(token, out var text) ? text : token;
    }

    public sealed class GameEndingDef : ScriptableObject
    {
        public string cachedName;
    }
}

namespace RoR2.ExpansionManagement
{
    public sealed class ExpansionDef : UnityEngine.ScriptableObject { }
}
