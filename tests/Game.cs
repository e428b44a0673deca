using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using EclipseAllMaps;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EclipseAllMaps.Tests;

// Plays the loader's and the game's part for the tests.
internal static class Game
{
    // The Halcyon Shrine cards, which the plug-in loads once a process, as the game does once a start.
    static readonly InteractableSpawnCard[] shrines = [new() { name = "iscShrineHalcyoniteTier1" }, new() { name = "iscShrineHalcyonite" }];

    internal static string ConfigPath => Path.Combine(Paths.ConfigPath, EclipseAllMapsPlugin.PluginGuid + ".cfg");

    // Starts the plug-in as the loader does on a new stand-in game, with a config folder of its
    // own holding the given file.
    internal static EclipseAllMapsPlugin Start(string savedConfig = null, bool riskOfOptions = false, Action beforeAwake = null)
    {
        StandIn.World.Reset();
        foreach (var shrine in shrines) UnityEngine.AddressableAssets.Addressables.Register($"RoR2/DLC2/{shrine.name}.asset", shrine);
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "EclipseAllMaps.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        if (savedConfig != null) File.WriteAllText(ConfigPath, savedConfig);
        if (riskOfOptions) Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo();
        beforeAwake?.Invoke();
        var plugin = new GameObject("BepInEx_Manager").AddComponent<EclipseAllMapsPlugin>();
        plugin.Awake();
        return plugin;
    }

    internal static SceneDef Scene(string name, int stageOrder, params SceneDef[] destinations) =>
        new() { name = name, cachedName = name, nameToken = name, stageOrder = stageOrder, destinations = destinations };

    // A catalog with the usual maps of stages 1 to 5, the added maps and the final stages.
    internal static SceneDef[] Catalog()
    {
        SceneDef[] Stage(int order, params string[] names) => names.Select(name => Scene(name, order)).ToArray();
        var scenes = Stage(1, "golemplains", "blackbeach").Concat(Stage(2, "goolake", "foggyswamp", "lemuriantemple"))
            .Concat(Stage(3, "frozenwall", "wispgraveyard", "habitat")).Concat(Stage(4, "rootjungle", "shipgraveyard", "conduitcanyon"))
            .Concat(Stage(5, "skymeadow", "helminthroost")).Concat(Stage(0, "voidstage", "moon2", "voidraid", "meridian", "solutionalhaunt", "champrush", "voidoutro"))
            .ToArray();
        foreach (var scene in scenes.Where(scene => scene.stageOrder is > 0 and < 5))
            scene.destinations = scenes.Where(next => next.stageOrder == scene.stageOrder + 1 && !next.cachedName.Contains("temple") && next.cachedName is not ("habitat" or "conduitcanyon")).ToArray();
        SceneCatalog.SetSceneDefs(scenes);
        return scenes;
    }

    internal static SceneDef Find(string name) => SceneCatalog.FindSceneDef(name);

    // A run of the given kind, standing on the scene.
    internal static T Run<T>(string scene = null, int stagesCleared = 0) where T : Run, new()
    {
        var run = new GameObject("Run").AddComponent<T>();
        run.stageClearCount = stagesCleared;
        if (scene != null) RoR2.Stage.Begin(run.nextStageScene = Find(scene));
        return run;
    }

    internal static string[] Log(this EclipseAllMapsPlugin plugin) => plugin.Logger.Lines.ToArray();
}
