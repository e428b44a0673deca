/*
 * Runs whole Eclipse games through the plug-in and checks how it fits the added maps into stage
 * five: their scene director credits, Void Locus's interactables, monsters, primordial teleporter
 * and next stage, and where Conduit Canyon's exit leads. Every test calls Play first, which starts
 * a new plug-in and run and builds a stage object holding its own cards. The helpers then register
 * Sky Meadow's and the void assets under their addresses, and only after that do RebuildCards or
 * Direct make the plug-in read them. Cards writes each card as name and weight, so the expected
 * arrays read as card plus weight. Configs are passed as text of sections and keys.
 */
using System.Linq;
using RoR2;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace EclipseAllMaps.Tests;

public class AddedMapTests
{
    /// <summary>
    /// Section header for the Void Locus settings. Tests append one key to it to switch off a
    /// single feature, as in VoidLocusOff plus "PrimordialTeleporter = false".
    /// </summary>
    const string VoidLocusOff = "[Void Locus]\n";
    /// <summary>
    /// Set by every Play, so it always holds the plug-in of the latest run, and log checks read
    /// only that one.
    /// </summary>
    static EclipseAllMapsPlugin plugin;

    // An Eclipse run standing on the scene, with the stage's object and its own cards.
    static ClassicStageInfo Play(string scene, string config = null, int cleared = 0)
    {
        // cleared is the number of stages already cleared. With 0, voidstage is still treated as
        // stage 5, as the credit test's log line shows. The monster tests use 4 and 6 to tell the
        // first loop from later ones.
        plugin = Game.Start(config);
        Game.Catalog();
        Game.Run<EclipseRun>(scene, cleared);
        var info = new GameObject("SceneInfo");
        info.AddComponent<SceneInfo>();
        var stage = info.AddComponent<ClassicStageInfo>();
        (stage.sceneDirectorInteractibleCredits, stage.sceneDirectorMonsterCredits) = (50, 20);
        // The stage's own cards are named cscOwn and iscOwn, so an expected "cscOwnx2" or
        // "iscOwnx2" shows the stage kept its own list.
        stage.monsterCategories = Dccs(("Basic Monsters", "cscOwn"));
        stage.interactableCategories = Dccs(("Void Stuff", "iscOwn"));
        return stage;
    }

    static DirectorCardCategorySelection Dccs(params (string category, string card)[] cards)
    {
        var dccs = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
        foreach (var (category, card) in cards)
        {
            // Categories are looked up by name, so pairs that repeat a category share one: the Sky
            // Meadow list below puts cscNullifier and cscGolem in the same Minibosses category. A
            // new category gets weight 1 and every card gets weight 2.
            int i = dccs.FindCategoryIndexByName(category);
            dccs.AddCard(i < 0 ? dccs.AddCategory(category, 1f) : i, new DirectorCard { spawnCard = new SpawnCard { name = card }, selectionWeight = 2 });
        }
        return dccs;
    }

    static DccsPool Pool(string category, params DirectorCardCategorySelection[] dccs) =>
        new() { poolCategories = [new() { name = category, alwaysIncluded = dccs.Select(d => new DccsPool.PoolEntry { dccs = d }).ToArray() }] };

    static string[] Cards(DirectorCardCategorySelection dccs, string category) =>
        dccs.categories.Single(c => c.name == category).cards.Select(c => $"{c.GetSpawnCard().name}x{c.selectionWeight}").ToArray();

    static SceneDirector Direct()
    {
        var director = new GameObject("SceneDirector").AddComponent<SceneDirector>();
        // Start is called by hand, and the callers read the director's credits and
        // interactableSelection afterwards.
        director.Start();
        return director;
    }

    static DccsPool Interactables()
    {
        var pool = Pool("Base", Dccs(("Chests", "iscChest")), Dccs(("Chests", "iscDlcChest")));
        // The DLC chest's selection requires its own new ExpansionDef. The blend test expects only
        // iscChest to come out of this pool.
        pool.poolCategories[0].alwaysIncluded[1].requiredExpansion = new ExpansionDef();
        // Registered under the addresses the plug-in loads. Tests that skip this call expect the
        // plug-in to warn that the interactable list is missing.
        Addressables.Register("RoR2/Base/skymeadow/dpSkyMeadowInteractables.asset", pool);
        Addressables.Register("RoR2/DLC1/voidstage/dccsVoidStageInteractables.asset", Dccs(("Void Stuff", "iscVoidCradle")));
        return pool;
    }

    static void Monsters()
    {
        // Sky Meadow's monster list. Its cscNullifier has the same name as the Nullifier card
        // registered below. The Void suffix on the registered cards keeps them apart, so
        // cscNullifierVoid in an expectation means the registered card.
        var sky = Dccs(("Champions", "cscTitan"), ("Minibosses", "cscNullifier"), ("Minibosses", "cscGolem"), ("Basic Monsters", "cscWisp"), ("Basic Monsters", "cscImp"));
        Addressables.Register("RoR2/Base/skymeadow/dpSkyMeadowMonsters.asset", Pool("Standard", sky));
        foreach (var address in new[] { "DLC1/VoidMegaCrab/cscVoidMegaCrab", "Base/Nullifier/cscNullifier", "DLC1/VoidBarnacle/cscVoidBarnacle" })
            Addressables.Register($"RoR2/{address}.asset", new SpawnCard { name = address.Split('/')[^1] + "Void" });
    }

    [Fact]
    public void AddedMapsTakeTheMedianCreditsOfTheirStage()
    {
        var stage = Play("voidstage");
        var director = Direct();
        // Void Locus as stage 5 is expected to raise 50/20 to 545/230, read from the director
        // after Start.
        Assert.Equal((545, 230), (director.interactableCredit, director.monsterCredit));
        Assert.Contains(plugin.Log(), line => line.Contains("voidstage as stage 5: interactable credits 50 -> 545, monster credits 20 -> 230."));
        stage = Play("conduitcanyon");
        Direct();
        // For Conduit Canyon the balanced 400/230 is checked on the stage info itself, not on the
        // director.
        Assert.Equal((400, 230), (stage.sceneDirectorInteractibleCredits, stage.sceneDirectorMonsterCredits));

        // Credits must stay at 50/20 in three cases: balancing switched off, voidstage switched
        // off for stage 5, and a golemplains run.
        foreach (var (scene, config) in new[] { ("voidstage", "[General]\nBalanceCredits = false"), ("voidstage", "[Stage 5]\nvoidstage = false"), ("golemplains", null) })
        {
            Play(scene, config);
            director = Direct();
            Assert.Equal((50, 20), (director.interactableCredit, director.monsterCredit));
        }
    }

    [Fact]
    public void VoidLocusBlendsSkyMeadowsInteractablesWithItsOwn()
    {
        var stage = Play("voidstage");
        Interactables();
        // Puts a new ExpansionDef in effect on the monster list. It is a different object from the
        // one the DLC chest requires, and the chests are still expected to be only iscChest.
        stage.monsterCategories.expansionsInEffect = [new ExpansionDef()];
        stage.RebuildCards();
        var selection = Direct().interactableSelection;
        // Chests are expected from Sky Meadow's pool and Void Stuff from the registered Void Locus
        // list, not from the stage's own iscOwn.
        Assert.Equal(["iscChestx2"], Cards(selection, "Chests"));
        Assert.Equal(["iscVoidCradlex2"], Cards(selection, "Void Stuff"));
        Assert.Contains(plugin.Log(), line => line.Contains("Void Locus interactables: Chests 50") && line.Contains("(Chest)"));
    }

    [Fact]
    public void VoidLocusKeepsItsOwnInteractablesWhenOffForcedOrMissing()
    {
        var stage = Play("voidstage");
        // Nothing is registered here, so the stage's own list must stay and the log must hold a
        // warning.
        stage.RebuildCards();
        Assert.Equal(["iscOwnx2"], Cards(stage.interactableCategories, "Void Stuff"));
        Assert.Contains(plugin.Log(), line => line.StartsWith("[Warning") && line.Contains("interactable list is missing"));

        stage = Play("voidstage", VoidLocusOff + "StageFiveInteractables = false");
        Interactables();
        stage.RebuildCards();
        Assert.Equal(["iscOwnx2"], Cards(stage.interactableCategories, "Void Stuff"));

        stage = Play("voidstage");
        Interactables();
        // A forced interactable selection, passed as the second argument, replaces everything,
        // leaving only its Forced category.
        stage.RebuildCards(null, Dccs(("Forced", "iscForced")));
        Assert.Equal(["Forced"], stage.interactableCategories.categories.Select(c => c.name));
    }

    [Fact]
    public void VoidLocusFirstLoopMonstersAreSkyMeadowsWithVoidOnes()
    {
        // With four stages cleared, this is stage 5 of the first loop.
        var stage = Play("voidstage", cleared: 4);
        Monsters();
        stage.RebuildCards();
        var monsters = stage.modifiableMonsterCategories;
        // Uses Object's bool conversion, so the modifiable monster list must exist and not be
        // destroyed.
        Assert.True(monsters);
        Assert.Equal(["cscTitanx2", "cscVoidMegaCrabVoidx2"], Cards(monsters, "Champions"));
        // Sky Meadow's cscNullifier is expected to be dropped in favour of the registered
        // cscNullifierVoid. Sky Meadow's remaining cards keep their order ahead of the void ones.
        Assert.Equal(["cscGolemx2", "cscNullifierVoidx2"], Cards(monsters, "Minibosses"));
        // The void barnacle is expected at weight 4, twice the weight Dccs gives every card.
        Assert.Equal(["cscWispx2", "cscImpx2", "cscVoidBarnacleVoidx4"], Cards(monsters, "Basic Monsters"));
        Assert.Contains(plugin.Log(), line => line.Contains("Void Locus monsters (first loop): Champions: Titan x2, VoidMegaCrabVoid x2"));
    }

    [Fact]
    public void VoidLocusKeepsItsOwnMonstersAfterALoopOffForcedOrMissing()
    {
        // Three cases must each keep cscOwn: six stages cleared (past the first loop),
        // StageFiveMonsters switched off, and nothing registered.
        foreach (var (config, cleared, register) in new[] { (null, 6, true), (VoidLocusOff + "StageFiveMonsters = false", 0, true), (null, 0, false) })
        {
            var stage = Play("voidstage", config, cleared);
            if (register) Monsters();
            stage.RebuildCards();
            Assert.Equal(["cscOwnx2"], Cards(stage.modifiableMonsterCategories, "Basic Monsters"));
        }
        // By this point plugin is the one from the loop's last pass, where nothing was registered.
        Assert.Contains(plugin.Log(), line => line.StartsWith("[Warning") && line.Contains("keeps its own monsters"));
        var own = Play("voidstage");
        Monsters();
        // A forced monster selection, passed as the first argument, replaces the list with its
        // Forced category.
        own.RebuildCards(Dccs(("Forced", "cscForced")));
        Assert.Equal(["Forced"], own.modifiableMonsterCategories.categories.Select(c => c.name));
    }

    /// <summary>
    /// Prepares Void Locus for the teleporter test. Meridian requires its own new ExpansionDef, Sky
    /// Meadow leads to Meridian or moon2, and Void Locus leads to voidraid. The primordial
    /// teleporter card is registered before the mission, the director and the next-stage pick run,
    /// in that order.
    /// </summary>
    static (VoidStageMissionController, SceneDirector) VoidLocus(string config)
    {
        Play("voidstage", config);
        var meridian = Game.Find("meridian");
        meridian.requiredExpansion = new ExpansionDef();
        Game.Find("skymeadow").destinations = [meridian, Game.Find("moon2")];
        Game.Find("voidstage").destinations = [Game.Find("voidraid")];
        // The card's prefab is a named GameObject, so the stub's Instantiate gives the spawned
        // copy the name LunarTeleporter(Clone).
        Addressables.Register("RoR2/Base/Teleporters/iscLunarTeleporter.asset", new SpawnCard { name = "iscLunarTeleporter", prefab = new GameObject("LunarTeleporter") });
        new GameObject("DirectorCore").AddComponent<DirectorCore>();
        var mission = new GameObject("Mission").AddComponent<VoidStageMissionController>();
        mission.Start();
        var director = Direct();
        // The next stage is picked last, after the director has run, and the test reads it through
        // Run.instance.
        Run.instance.PickNextStageSceneFromCurrentSceneDestinations();
        return (mission, director);
    }

    [Fact]
    public void VoidLocusHasAPrimordialTeleporterLeadingOnLikeSkyMeadow()
    {
        var (mission, director) = VoidLocus(null);
        Assert.Empty(mission.batteries);
        Assert.Equal("LunarTeleporter(Clone)", director.teleporterInstance.name);
        // The next stage is expected to be moon2, taken from Sky Meadow's destinations rather than
        // voidraid. Meridian, which requires its own ExpansionDef, is not expected.
        Assert.Equal("moon2", Run.instance.nextStageScene.cachedName);

        (mission, director) = VoidLocus(VoidLocusOff + "PrimordialTeleporter = false");
        // With the teleporter off, the mission places its default three signals and no teleporter
        // spawns, and the run goes on to voidraid.
        Assert.Equal(3, mission.batteries.Count);
        Assert.Null(director.teleporterInstance);
        Assert.Equal("voidraid", Run.instance.nextStageScene.cachedName);
    }

    [Fact]
    public void ConduitCanyonsTeleporterLeadsToTheNextStage()
    {
        foreach (var on in new[] { true, false })
        {
            // on is true with the default config and false with TeleporterToStageFive switched
            // off.
            Play("conduitcanyon", on ? null : "[Conduit Canyon]\nTeleporterToStageFive = false");
            Run.instance.PickNextStageSceneFromCurrentSceneDestinations();
            var teleporter = new GameObject("Teleporter");
            var exit = teleporter.AddComponent<SceneExitController>();
            exit.destinationScene = Game.Find("solutionalhaunt");
            teleporter.AddComponent<TeleporterInteraction>().Start();
            // With the setting on, the exit leads to the run's next stage; with it off, to its own
            // solutionalhaunt.
            Assert.Equal(on ? Run.instance.nextStageScene : Game.Find("solutionalhaunt"), exit.destination);
            // In both cases the next stage must be one of the three stage-five candidates.
            Assert.Contains(Run.instance.nextStageScene.cachedName, new[] { "skymeadow", "helminthroost", "voidstage" });
        }
    }
}
