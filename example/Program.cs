// Does the mod loader's part: makes the plug-in with its config in a folder of its own and calls
// Awake, then lets the stand-in game pick stage 2 of an Eclipse run.
using System.IO;
using BepInEx;
using EclipseAllMaps;
using RoR2;
using UnityEngine;

Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "EclipseAllMaps-example", "config");
var plugin = new GameObject("BepInEx_Manager").AddComponent<EclipseAllMapsPlugin>();
plugin.Awake();

SceneDef Scene(string name, int stage, params SceneDef[] destinations) =>
    new() { name = name, cachedName = name, nameToken = name, stageOrder = stage, destinations = destinations };
SceneDef[] stageTwo = [Scene("goolake", 2), Scene("foggyswamp", 2), Scene("ancientloft", 2), Scene("nest", 2)];
var stageOne = Scene("golemplains", 1, stageTwo);
SceneCatalog.SetSceneDefs([stageOne, Scene("blackbeach", 1, stageTwo), .. stageTwo, Scene("lemuriantemple", 2)]);

var run = new GameObject("Run").AddComponent<EclipseRun>();
run.nextStageScene = stageOne;
Stage.Begin(stageOne);
run.PickNextStageSceneFromCurrentSceneDestinations();
System.Console.WriteLine($"Stage 2 of the Eclipse run: {run.nextStageScene.cachedName}");
