/*
 * Tests how the plugin reshapes Eclipse stage pools. Each test starts the plugin from a config
 * text and fills the scene catalog. It then builds a run of a chosen type on a chosen scene and
 * clear count, and checks what the run's pick leaves in a weighted selection, what the bazaar
 * seers show, and what the plugin logs. Every test starts the plugin again, so no test relies on
 * settings left by an earlier one.
 */
using System;
using System.Linq;
using RoR2;
using Xunit;

namespace EclipseAllMaps.Tests;

public class StagePoolTests
{
    /// <summary>
    /// A Run subclass that is neither plain Run nor EclipseRun, used to show that the pick leaves
    /// such runs unchanged even with AlsoInNormalRuns on.
    /// </summary>
    sealed class OtherRun : Run { }

    /// <summary>
    /// Starts the plugin with the given config text, then fills the scene catalog; beforeAwake lets
    /// a test add its own hook before the plugin's Awake.
    /// </summary>
    static EclipseAllMapsPlugin Start(string config = "", Action beforeAwake = null)
    {
        var plugin = Game.Start(config, beforeAwake: beforeAwake);
        Game.Catalog();
        return plugin;
    }

    /// <summary>
    /// Drops the space before a percent sign, so assertions can write "33%" whether the log writes
    /// "33%" or "33 %".
    /// </summary>
    static string[] Log(EclipseAllMapsPlugin plugin) => plugin.Log().Select(line => line.Replace(" %", "%")).ToArray();

    // The run picks from the named maps; gives what the choices became.
    static string Pick(Run run, params string[] names)
    {
        var choices = new WeightedSelection<SceneDef>();
        foreach (var name in names) choices.AddChoice(Game.Find(name), 1f);
        // The pick changes the selection in place, so reading it back afterwards shows the pool
        // the run ended with, in order.
        run.PickNextStageScene(choices);
        return string.Join(",", Enumerable.Range(0, choices.Count).Select(i => choices.GetChoice(i).value.cachedName));
    }

    [Fact]
    public void AddedMapsJoinTheirStageAtTheirChanceAndAreLogged()
    {
        // AddedMapChance 2 gives an added map twice the weight of each usual map, and foggyswamp
        // is off for stage 2. Worked: goolake 1 and lemuriantemple 2 out of 3 give 33% and 67%.
        var plugin = Start("[General]\nAddedMapChance = 2\n[Stage 2]\nfoggyswamp = false");
        var run = Game.Run<EclipseRun>("golemplains");
        run.PickNextStageSceneFromCurrentSceneDestinations();
        Assert.Contains(run.nextStageScene.cachedName, new[] { "goolake", "lemuriantemple" });
        Game.Run<EclipseRun>("wispgraveyard", 2).PickNextStageSceneFromCurrentSceneDestinations();
        Game.Run<EclipseRun>("rootjungle", 3).PickNextStageSceneFromCurrentSceneDestinations();
        var log = Log(plugin);
        Assert.Contains("[Info   :EclipseAllMaps] Stage 2 pool: goolake 33%, lemuriantemple 67%", log);
        // Two usual maps at weight 1 plus conduitcanyon at 2 make 4, so 1/4, 1/4 and 2/4.
        Assert.Contains("[Info   :EclipseAllMaps] Stage 4 pool: rootjungle 25%, shipgraveyard 25%, conduitcanyon 50%", log);
        Assert.Contains("[Info   :EclipseAllMaps] Stage 5 pool: skymeadow 25%, helminthroost 25%, voidstage 50%", log);
        Assert.Contains("[Info   :EclipseAllMaps] habitat (habitat) joins Eclipse stage 3.", log);
        Assert.Contains("[Info   :EclipseAllMaps] voidstage (voidstage) joins Eclipse stage 5.", log);

        // A fresh start with a localized name and a catalog holding only habitat. The log uses the
        // display name, and a configured map absent from the catalog is warned about instead of
        // added.
        plugin = Game.Start();
        Language.strings["habitat"] = "Treeborn Colony";
        SceneCatalog.SetSceneDefs(Game.Scene("habitat", 3));
        Assert.Contains("[Info   :EclipseAllMaps] Treeborn Colony (habitat) joins Eclipse stage 3.", Log(plugin));
        Assert.Contains("[Warning:EclipseAllMaps] This game build has no 'voidstage' scene; it will not be added to Eclipse.", Log(plugin));
    }

    [Fact]
    public void NothingThatCanRollKeepsTheUsualMaps()
    {
        // With all three stage 2 maps off nothing can roll, so the pick returns the given choices
        // untouched and logs a warning.
        var plugin = Start("[Stage 2]\ngoolake = false\nfoggyswamp = false\nlemuriantemple = false");
        Assert.Equal("goolake,foggyswamp", Pick(Game.Run<EclipseRun>("golemplains"), "goolake", "foggyswamp"));
        Assert.Contains("[Warning:EclipseAllMaps] Every map that could roll on stage 2 is switched off, so it keeps its usual maps.", Log(plugin));
    }

    [Fact]
    public void OnlyAddedMapsLeavesStagesWithoutAddedMapsAlone()
    {
        // With OnlyAddedMaps, stage 2 rolls only its added map. Stage 1, which gets no added map,
        // keeps its usual pool.
        var plugin = Start("[Debug]\nOnlyAddedMaps = true");
        var run = Game.Run<EclipseRun>("golemplains");
        run.PickNextStageSceneFromCurrentSceneDestinations();
        Assert.Equal("lemuriantemple", run.nextStageScene.cachedName);
        // The same run picking among stage 1 maps keeps both at equal weight.
        Assert.Equal("golemplains,blackbeach", Pick(run, "golemplains", "blackbeach"));
        Assert.Contains("[Info   :EclipseAllMaps] Stage 2 pool (only added maps): lemuriantemple 100%", Log(plugin));
        Assert.Contains("[Info   :EclipseAllMaps] Stage 1 pool: golemplains 50%, blackbeach 50%", Log(plugin));
    }

    [Fact]
    public void AfterALoopAnAddedMapRollsInItsLoopedVariant()
    {
        Start();
        // habitat gets a looped variant. At clear count 6 the added map comes in as habitatfall,
        // and at clear count 1 as habitat itself.
        Game.Find("habitat").loopedSceneDef = Game.Scene("habitatfall", 3);
        Assert.Equal("frozenwall,wispgraveyard,habitatfall", Pick(Game.Run<EclipseRun>("goolake", 6), "frozenwall", "wispgraveyard"));
        Assert.Equal("frozenwall,wispgraveyard,habitat", Pick(Game.Run<EclipseRun>("goolake", 1), "frozenwall", "wispgraveyard"));
    }

    [Fact]
    public void RunsAndPicksTheModLeavesAlone()
    {
        // Every pick below is one the mod must leave alone, except the plain Run, which
        // AlsoInNormalRuns lets through.
        Start("[General]\nAlsoInNormalRuns = true");
        Assert.Equal("goolake,lemuriantemple", Pick(Game.Run<Run>("golemplains"), "goolake"));
        Assert.Equal("goolake", Pick(Game.Run<OtherRun>("golemplains"), "goolake"));
        var run = Game.Run<EclipseRun>("golemplains");
        // Random stage order leaves the pick alone.
        run.ruleBook.stageOrder = StageOrder.Random;
        Assert.Equal("goolake", Pick(run, "goolake"));
        RoR2.Console.instance = new UnityEngine.GameObject().AddComponent<RoR2.Console>();
        // A set run_scene_override console variable also leaves the pick alone.
        RoR2.Console.instance.conVars["run_scene_override"] = new BaseConVar { value = "goolake" };
        Assert.Equal("goolake", Pick(Game.Run<EclipseRun>(), "goolake"));
        // Turning the setting off at runtime stops additions without a restart.
        ModSettings.AddAllMaps.Value = false;
        Assert.Equal("goolake", Pick(Game.Run<EclipseRun>("golemplains"), "goolake"));
    }

    static BazaarController Bazaar(string nextStage, params string[] overrides)
    {
        // Sets the next stage on a fresh Eclipse run, then gives a new bazaar seer overrides for
        // the named scenes.
        Game.Run<EclipseRun>().nextStageScene = Game.Find(nextStage);
        var bazaar = new UnityEngine.GameObject().AddComponent<BazaarController>();
        bazaar.seerSceneOverrides = overrides.Select(name => new BazaarController.SeerSceneOverride { sceneDef = Game.Find(name) }).ToArray();
        return bazaar;
    }

    static string Seers(BazaarController bazaar) => string.Join(",", bazaar.seerScenes.Select(scene => scene.cachedName));

    [Fact]
    public void BazaarSeersOfferWhatCanRollThenTheCatalogIsBack()
    {
        // helminthroost is off for stage 5, so its seer shows voidstage, an added map that can
        // roll, while skymeadow stays. The checks after setup show that stageOrder, bazaar
        // filtering and the very same overrides array are restored.
        Start("[Stage 5]\nhelminthroost = false");
        var bazaar = Bazaar("skymeadow", "helminthroost", "skymeadow");
        var overrides = bazaar.seerSceneOverrides;
        bazaar.SetUpSeerStations();
        Assert.Equal("skymeadow,voidstage,skymeadow", Seers(bazaar));
        Assert.Equal(0, Game.Find("voidstage").stageOrder);
        Assert.False(Game.Find("helminthroost").filterOutOfBazaar);
        Assert.Same(overrides, bazaar.seerSceneOverrides);
    }

    [Fact]
    public void BazaarCatalogIsBackWhenTheSetupThrows()
    {
        BazaarController seen = null;
        // The hook runs the real setup, keeps the controller, then throws. This lets the test
        // check what is restored when setup fails.
        Start("[Debug]\nOnlyAddedMaps = true", () => On.RoR2.BazaarController.SetUpSeerStations += (orig, self) =>
        {
            orig(self);
            seen = self;
            throw new InvalidOperationException();
        });
        var bazaar = Bazaar("skymeadow", "skymeadow");
        Assert.Throws<InvalidOperationException>(bazaar.SetUpSeerStations);
        // During the failed setup the seers showed only voidstage. Afterwards stageOrder, bazaar
        // filtering and the single original override are all back.
        Assert.Equal("voidstage", Seers(seen));
        Assert.Equal(0, Game.Find("voidstage").stageOrder);
        Assert.DoesNotContain(SceneCatalog.allSceneDefs, scene => scene.filterOutOfBazaar);
        Assert.Equal("skymeadow", bazaar.seerSceneOverrides.Single().sceneDef.cachedName);
    }

    [Fact]
    public void DebugStartsReplaceOnlyTheFirstPickAndEquipThePlayers()
    {
        // StartAtStageFive with OnlyAddedMaps equips each new player with the listed item stacks
        // and god mode. It also turns the first pick into voidstage with stageClearCount set to 4.
        var plugin = Start("[Debug]\nStartAtStageFive = true\nOnlyAddedMaps = true");
        var run = Game.Run<EclipseRun>();
        var master = run.CreatePlayer().master;
        Assert.Equal(20, master.inventory.GetItemCountPermanent(DLC1Content.Items.AttackSpeedAndMoveSpeed));
        Assert.Equal(20, master.inventory.GetItemCountPermanent(RoR2Content.Items.Feather));
        Assert.Equal(10, master.inventory.GetItemCountPermanent(RoR2Content.Items.FocusConvergence));
        Assert.True(master.godMode);
        Assert.Equal("voidstage", Pick(run, "golemplains", "blackbeach"));
        Assert.Equal(4, run.stageClearCount);
        // Only the first pick is replaced: a later pick from golemplains at clear count 6 logs the
        // normal stage 2 pool.
        RoR2.Stage.Begin(Game.Find("golemplains"));
        run.stageClearCount = 6;
        run.PickNextStageSceneFromCurrentSceneDestinations();
        Assert.Contains("[Info   :EclipseAllMaps] Stage 2 pool (only added maps): lemuriantemple 100%", Log(plugin));

        // Without OnlyAddedMaps the first pick becomes the whole stage 5 pool.
        Start("[Debug]\nStartAtStageFive = true");
        Assert.Equal("skymeadow,helminthroost,voidstage", Pick(Game.Run<EclipseRun>(), "golemplains"));

        // StartAtPrimeMeridian sends the first pick to meridian and sets the clear count to 5.
        Start("[Debug]\nStartAtPrimeMeridian = true");
        run = Game.Run<EclipseRun>();
        Assert.Equal("meridian", Pick(run, "golemplains"));
        Assert.Equal(5, run.stageClearCount);

        // With no debug setting, players get no god mode and the first pick and clear count stay
        // as they were.
        Start();
        run = Game.Run<EclipseRun>();
        Assert.False(run.CreatePlayer().master.godMode);
        Assert.Equal("golemplains", Pick(run, "golemplains"));
        Assert.Equal(0, run.stageClearCount);
    }
}
