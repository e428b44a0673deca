/*
 * Exercises the boss picks made during Eclipse runs through real game components. Each test first
 * calls Setup, which starts the game with optional config text, opens a run at a scene and clear
 * count, registers four robot boss cards at their asset paths and creates the DirectorCore that
 * spawning goes through. Boss then builds a teleporter whose seeded CombatDirector holds the given
 * cards, and the test reads which card SetNextSpawnAsBoss chose. Odds are checked by counting
 * picks over many seeds against a band rather than exact draws. The last tests cover the Halcyon
 * shrine added to each stage's storm category and the weaker shrine from stage four.
 */
using System;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;
using Category = RoR2.DirectorCardCategorySelection.Category;

namespace EclipseAllMaps.Tests;

public class BossTests
{
    /// <summary>
    /// Hunter is the card name that picks are compared against; Robots is config text that switches
    /// off the Conduit Canyon robot bosses, and one test appends a second section to it.
    /// </summary>
    const string Hunter = "cscVultureHunter", Robots = "[Conduit Canyon]\nRobotBosses = false\n";
    /// <summary>
    /// Setup registers a 500-cost card under this path, and one test loads it back to check that
    /// its cost is still 500.
    /// </summary>
    const string HunterAt = "RoR2/DLC3/VultureHunter/cscVultureHunter.asset";
    /// <summary>
    /// Set by every Setup call, so it always refers to the most recent start; read by tests that
    /// check the log.
    /// </summary>
    EclipseAllMapsPlugin plugin;

    /// <summary>
    /// Every card's master carries 5 BoostHp stacks, so 5 is the baseline that the solo-boss health
    /// checks compare against. The body's isChampion flag and the card's forbiddenAsBoss flag
    /// decide whether a card counts as a pickable champion.
    /// </summary>
    static CharacterSpawnCard Card(string name, int cost = 300, bool champion = true, bool forbidden = false)
    {
        var body = new GameObject(name + "Body");
        body.AddComponent<CharacterBody>().isChampion = champion;
        var master = new GameObject(name + "Master");
        master.AddComponent<CharacterMaster>().bodyPrefab = body;
        master.AddComponent<Inventory>().GiveItemPermanent(RoR2Content.Items.BoostHp, 5);
        return new CharacterSpawnCard { name = name, prefab = master, directorCreditCost = cost, forbiddenAsBoss = forbidden };
    }

    void Setup(string scene, int cleared, string config = null)
    {
        plugin = Game.Start(config);
        Game.Catalog();
        Game.Run<EclipseRun>(scene, cleared);
        // Each card is named after its file name without extension, so "…/cscRoboBallBoss.asset"
        // gives a 300-cost card named cscRoboBallBoss.
        foreach (var (at, cost) in new[] { (HunterAt, 500), ("RoR2/Base/RoboBallBoss/cscSuperRoboBallBoss.asset", 800),
            ("RoR2/Base/RoboBallBoss/cscRoboBallBoss.asset", 300), ("RoR2/DLC3/SolusAmalgamator/cscSolusAmalgamator.asset", 600) })
            Addressables.Register(at, Card(Path.GetFileNameWithoutExtension(at), cost));
        new GameObject("DirectorCore").AddComponent<DirectorCore>();
    }

    // A teleporter event: its boss director, with the rng seed, credit and cards given, sets its boss.
    static CombatDirector Boss(int seed, float credit = 900f, Action<TeleporterInteraction> before = null, params SpawnCard[] pool)
    {
        var teleporter = new GameObject("Teleporter");
        var director = teleporter.AddComponent<CombatDirector>();
        // Casting the seed gives a repeatable rng, so seed n always makes the same pick.
        director.rng = new Xoroshiro128Plus((ulong)seed);
        director.monsterCredit = credit;
        director.finalMonsterCardsSelection = new WeightedSelection<DirectorCard>();
        // Every card has weight 1, so the allowed cards are equally likely.
        foreach (var card in pool) director.finalMonsterCardsSelection.AddChoice(new DirectorCard { spawnCard = card, selectionWeight = 1 }, 1f);
        teleporter.AddComponent<SceneExitController>();
        var interaction = teleporter.AddComponent<TeleporterInteraction>();
        // The callback runs after Start and before SetNextSpawnAsBoss, so whatever it changes on
        // the teleporter applies to this pick.
        interaction.Start();
        before?.Invoke(interaction);
        director.SetNextSpawnAsBoss();
        return director;
    }

    /// <summary>
    /// Gives null when no card was chosen.
    /// </summary>
    static string Name(CombatDirector director) => director.currentMonsterCard?.spawnCard.name;

    /// <summary>
    /// Counts how many of seeds 1..seeds, each with 900 credit, end with the Hunter as boss.
    /// </summary>
    static int Hunters(int seeds, Action<TeleporterInteraction> before, params SpawnCard[] pool) =>
        Enumerable.Range(1, seeds).Count(seed => Name(Boss(seed, 900f, before, pool)) == Hunter);

    static VultureFightOverride Fight()
    {
        // The fight override goes on the teleporter of seed 1, next to its CombatDirector, whose
        // credit the tests then read.
        var fight = Boss(1).gameObject.AddComponent<VultureFightOverride>();
        fight.Start();
        return fight;
    }

    [Fact]
    public void ConduitCanyonGetsOneOfFourRobotBossesInsteadOfTheScriptedFight()
    {
        Setup("conduitcanyon", 3);
        var fight = Fight();
        // On Conduit Canyon at three clears the scripted fight must not start, and the director's
        // credit is set to 0.
        Assert.False(fight.fightStarted);
        Assert.Equal(0f, fight.GetComponent<CombatDirector>().monsterCredit);
        // Over 400 seeds the four robot bosses should each come up about 100 times; the band of 70
        // to 130 allows for chance.
        var counts = Enumerable.Range(1, 400).GroupBy(seed => Name(Boss(seed))).ToDictionary(group => group.Key, group => group.Count());
        Assert.Equal(new[] { "cscRoboBallBoss", "cscSolusAmalgamator", "cscSuperRoboBallBoss", Hunter }, counts.Keys.Order());
        Assert.All(counts.Values, count => Assert.InRange(count, 70, 130));

        // With the robot bosses off the fight still does not start; only with AlloyHunterBoss also
        // off does it start with the full 900 credit.
        Setup("conduitcanyon", 3, Robots);
        Assert.False(Fight().fightStarted);
        Setup("conduitcanyon", 3, Robots + "[General]\nAlloyHunterBoss = false\n");
        fight = Fight();
        Assert.True(fight.fightStarted);
        Assert.Equal(900f, fight.GetComponent<CombatDirector>().monsterCredit);
    }

    [Fact]
    public void AlloyHunterTakesOneChanceInOneMoreThanThePickableChampions()
    {
        Setup("rootjungle", 3);
        // Only "a" and "b" are pickable champions: "small" is not a champion, "forbidden" is
        // barred as a boss, and "dlc" gets a required expansion. With two champions the Hunter
        // gets 1 chance in 3, about 200 of 600 seeds, hence the band of 160 to 240.
        var pool = new[] { Card("a"), Card("b"), Card("small", champion: false), Card("forbidden", forbidden: true), Card("dlc") };
        pool[4].requiredExpansion = new RoR2.ExpansionManagement.ExpansionDef();
        Assert.InRange(Hunters(600, null, pool), 160, 240);
    }

    [Fact]
    public void AlloyHunterNeverWithoutChampionsOrWhenTheBossIsNotTheTeleportersToPick()
    {
        var boss = Card("set");
        Setup("rootjungle", 3);
        // No pick for the Hunter in any of these cases: no champion in the pool, no boss director,
        // a boss card already set (all 100 seeds keep "set"), the single-monster-type artifact on,
        // or only two stages cleared.
        Assert.Equal(0, Hunters(100, null, Card("small", champion: false)));
        Assert.Equal(0, Hunters(100, teleporter => teleporter.bossDirector = null, Card("a")));
        Assert.Equal(100, Enumerable.Range(1, 100).Count(seed =>
            Name(Boss(seed, 900f, teleporter => teleporter.bossDirector.OverrideNextBossCard(new DirectorCard { spawnCard = boss }, false), Card("a"))) == "set"));
        Assert.Equal(0, Hunters(100, teleporter => teleporter.gameObject.AddComponent<RunArtifactManager>().enabledArtifacts.Add(RoR2Content.Artifacts.SingleMonsterType), Card("a")));
        Setup("rootjungle", 2);
        Assert.Equal(0, Hunters(100, null, Card("a")));
    }

    [Fact]
    public void SoloBossCostsOneShareAtLeastItsUsualCostAndGetsHealthAboveIt()
    {
        Setup("rootjungle", 3);
        // Finds the first of 50 seeds that picks the Hunter with one shrine and one hex bonus
        // stack, checks the cost it was given, spawns it and returns the BoostHp count of the
        // spawned master.
        int Stacks(float credit, int cost)
        {
            var director = Enumerable.Range(1, 50).Select(seed => Boss(seed, credit, teleporter => teleporter.shrineBonusStacks = teleporter.hexBonusStacks = 1, Card("a")))
                .First(director => Name(director) == Hunter);
            Assert.Equal(cost, director.currentMonsterCard.spawnCard.directorCreditCost);
            var spawned = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(director.currentMonsterCard.spawnCard, new DirectorPlacementRule(), director.rng));
            return spawned.GetComponent<CharacterMaster>().inventory.GetItemCountPermanent(RoR2Content.Items.BoostHp);
        }
        // At 3000 credit the Hunter costs 1000, twice its usual 500, and its health bonus rises
        // from the prefab's 5 stacks to 20. The next line checks that the registered card still
        // costs 500.
        Assert.Equal(20, Stacks(3000f, 1000));
        Assert.Equal(500, Addressables.LoadAssetAsync<SpawnCard>(HunterAt).WaitForCompletion().directorCreditCost);
        // At 1200 and at 300 credit the prefab's 5 stacks are kept.
        Assert.Equal(5, Stacks(1200f, 500));
        Assert.Equal(5, Stacks(300f, 300));

        var director = Boss(1);
        // An asset path that cannot be loaded gives false, sets no override and logs a warning
        // that names the path.
        Assert.False(new SoloBoss("Nobody", "nowhere.asset").OverrideNextBoss(director, TeleporterInteraction.instance));
        Assert.False(director.HasOverrideBoss());
        Assert.Contains(plugin.Log(), line => line.StartsWith("[Warning") && line.Contains("nowhere.asset"));
    }

    /// <summary>
    /// Builds a stage with the given interactable categories, lets SceneDirector.Start build its
    /// selection, and returns the "Storm Stuff" category. The cast to a nullable type makes
    /// SingleOrDefault give null when there is none.
    /// </summary>
    Category? Storm(string scene, int cleared, params Category[] categories)
    {
        Setup(scene, cleared);
        var info = new GameObject("SceneInfo");
        info.AddComponent<SceneInfo>();
        info.AddComponent<ClassicStageInfo>().interactableCategories = new DirectorCardCategorySelection { categories = categories };
        var director = new GameObject("SceneDirector").AddComponent<SceneDirector>();
        director.Start();
        return director.interactableSelection.categories.Where(category => category.name == "Storm Stuff").Cast<Category?>().SingleOrDefault();
    }

    /// <summary>
    /// A prebuilt "Storm Stuff" category with one card of weight 2.
    /// </summary>
    static Category Existing(float weight, string card) =>
        new() { name = "Storm Stuff", selectionWeight = weight, cards = new[] { new DirectorCard { spawnCard = new InteractableSpawnCard { name = card }, selectionWeight = 2 } } };

    /// <summary>
    /// Formats cards as "name:weight" joined by commas, then "@" and the category weight, e.g.
    /// "iscChest:2,iscShrineHalcyonite:1@9".
    /// </summary>
    static string Cards(Category? category) =>
        string.Join(",", category.Value.cards.Select(card => $"{card.spawnCard.name}:{card.selectionWeight}")) + "@" + category.Value.selectionWeight;

    [Fact]
    public void HalcyonShrineJoinsEveryStageFromOneToFive()
    {
        // Stage one gets the tier-1 shrine at weight 7 in a new category of weight 3, and
        // voidstage at four clears gets the normal shrine. An existing category keeps its weight
        // of 9 and gets the shrine appended; an existing shrine card keeps its weight of 2 and is
        // not added twice. Commencement gets none.
        Assert.Equal("iscShrineHalcyoniteTier1:7@3", Cards(Storm("golemplains", 0)));
        Assert.Equal("iscShrineHalcyonite:1@1.5", Cards(Storm("voidstage", 4)));
        Assert.Equal("iscChest:2,iscShrineHalcyonite:1@9", Cards(Storm("frozenwall", 2, Existing(9f, "iscChest"))));
        Assert.Equal("iscShrineHalcyonite:2@9", Cards(Storm("golemplains", 0, Existing(9f, "iscShrineHalcyonite"))));
        Assert.Null(Storm("moon2", 5));
    }

    [Fact]
    public void HalcyonShrinesAreWeakerFromStageFour()
    {
        (float, int) Shrine(int cleared, int level, string config = null, bool host = true)
        {
            Setup("rootjungle", cleared, config);
            // host decides NetworkServer.active; the client case expects the shrine's credit to
            // stay at 100.
            NetworkServer.active = host;
            var shrine = new GameObject("Shrine").AddComponent<HalcyoniteShrineInteractable>();
            shrine.Awake();
            var director = new GameObject("Director").AddComponent<CombatDirector>();
            director.HalcyoniteShrineActivation(shrine.monsterCredit, null, level, shrine.transform);
            return (shrine.monsterCredit, director.lastHalcyoniteLevel);
        }
        // From four stages cleared (three cleared) the credit is halved to 50, and level 12
        // becomes 6 while level 40 becomes 7. Two clears, or the setting switched off, leave
        // credit 100 and level 40.
        Assert.Equal((50f, 6), Shrine(3, 12));
        Assert.Equal((50f, 7), Shrine(3, 40));
        Assert.Equal(100f, Shrine(3, 40, host: false).Item1);
        Assert.Equal((100f, 40), Shrine(2, 40));
        Assert.Equal((100f, 40), Shrine(3, 40, "[Colossus Path]\nWeakerHalcyonShrinesFromStageFour = false\n"));
    }
}
