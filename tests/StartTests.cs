/*
 * Checks that starting the plugin writes every setting key to the config file. It also checks
 * that, with default settings, the stage pick hook adds lemuriantemple to an Eclipse run's pool
 * from golemplains but not to a plain Run's.
 */
using System.IO;
using System.Linq;
using RoR2;
using Xunit;

namespace EclipseAllMaps.Tests;

public class StartTests
{
    [Fact]
    public void AwakeBindsEverySettingAndHooksTheStagePick()
    {
        Game.Start();
        var file = File.ReadAllText(Game.ConfigPath);
        foreach (var key in new[] { "AddAllMapsToEclipse", "AddedMapChance", "HalcyonShrineEveryStage", "AlloyHunterBoss", "OnlyAddedMaps", "StartAtStageFive",
            "StartAtPrimeMeridian", "AlsoInNormalRuns", "BalanceCredits", "PrimordialTeleporter", "StageFiveMonsters", "StageFiveInteractables",
            "TeleporterToStageFive", "RobotBosses", "NoGreenPortals", "FrogPortalToPrimeMeridian", "WeakerHalcyonShrinesFromStageFour",
            "NoSolutionalHauntPortals", "FrogPortalToNeuralSanctum", "lemuriantemple" })
            Assert.Contains(key + " = ", file);

        Game.Catalog();
        // Builds the pool from golemplains destinations filtered by the run's CanPickStage, lets
        // the run pick, and reports whether lemuriantemple ended up among the choices.
        bool PoolHoldsReformedAltar(Run run)
        {
            var choices = new WeightedSelection<SceneDef>();
            Game.Find("golemplains").AddDestinationsToWeightedSelection(choices, run.CanPickStage);
            run.PickNextStageScene(choices);
            return Enumerable.Range(0, choices.Count).Any(i => choices.GetChoice(i).value.cachedName == "lemuriantemple");
        }
        Assert.True(PoolHoldsReformedAltar(Game.Run<EclipseRun>("golemplains")));
        Assert.False(PoolHoldsReformedAltar(Game.Run<Run>("golemplains")));
    }
}
