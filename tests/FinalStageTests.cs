/*
 * Covers where Eclipse runs go around the final stage and how they end. The tests check where the
 * teleporter leads past stage five, the portal back to stage one after the escape and the
 * planetarium outro, the altar raised after each finale, the extra monster health on one finale
 * stage, and the Shrine of Descent charge. The static constructor builds shared prefabs once, and
 * Start registers them again at their asset paths for each test, together with a DirectorCore.
 * Play moves a run to a scene at a given clear count; the small helpers read chat, find the latest
 * exit and check how far something landed from a spot.
 */
using System;
using System.Linq;
using EntityStates;
using EntityStates.LunarTeleporter;
using EntityStates.ShrineRebirth;
using EntityStates.SolusWing.PostFight;
using EntityStates.TeleporterCatastrophe.DLC4.Teleporter;
using RoR2;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;

namespace EclipseAllMaps.Tests;

public class FinalStageTests
{
    /// <summary>
    /// Expected both as the altar's display token and as the name of the sigil child that Dressed
    /// looks up.
    /// </summary>
    const string Altar = "Altar of the Eclipse";
    /// <summary>
    /// Objects made by Placed sit here, and altars and portals are expected to land 10 to 18 units
    /// from it.
    /// </summary>
    static readonly Vector3 Spot = new(0f, 0f, 500f);
    static readonly Material Stone = new();
    static readonly SpawnCard Portal = new() { prefab = new GameObject("Portal").AddComponent<SceneExitController>().gameObject };
    /// <summary>
    /// The finale test checks that this flag is still NoShrineSpawn after the altar spawns, so the
    /// altar's own card flags are not written back to this shared card.
    /// </summary>
    static readonly InteractableSpawnCard Shrine = new() { prefab = new GameObject("Shrine"), forbiddenFlags = NodeFlags.NoShrineSpawn };
    static readonly GameObject Conduit = new("Conduit");

    static FinalStageTests()
    {
        // The shrine prefab gets a purchase interaction, highlight, name provider and a "Model"
        // child with a renderer and collider; Dressed expects that model hidden once the altar is
        // raised.
        var shrine = Shrine.prefab;
        shrine.AddComponent<PurchaseInteraction>();
        shrine.AddComponent<Highlight>();
        shrine.AddComponent<GenericDisplayNameProvider>();
        Child(shrine, "Model").AddComponent<MeshRenderer>().gameObject.AddComponent<Collider>();
        // The conduit gets an inactive SuccessIndicator holding a Beam particle system with a
        // nested Motes particle system.
        var success = Child(Conduit, "SuccessIndicator");
        success.SetActive(false);
        Child(Child(success, "Beam").AddComponent<ParticleSystem>().gameObject, "Motes").AddComponent<ParticleSystem>();
    }

    static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        // Passing false keeps the child's local transform, so it sits exactly at its parent's
        // position.
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    static EclipseAllMapsPlugin Start(string config = null)
    {
        var plugin = Game.Start(config);
        Game.Catalog();
        new GameObject("Director").AddComponent<DirectorCore>();
        Addressables.Register("RoR2/DLC2/iscDestinationPortal.asset", Portal);
        Addressables.Register("RoR2/Base/ShrineRestack/iscShrineRestack.asset", Shrine);
        Addressables.Register("RoR2/Base/skymeadow/matSMRock.mat", Stone);
        Addressables.Register("RoR2/DLC4/WakeSacrifice/SacrificeMount.prefab", Conduit);
        return plugin;
    }

    static void Play(Run run, string scene, int cleared)
    {
        // The clear count is set before Stage.Begin, so the stage starts with the new count.
        run.stageClearCount = cleared;
        Stage.Begin(Game.Find(scene));
    }

    static SceneExitController Teleporter()
    {
        // The exit starts aimed at Commencement; tests read destinationScene after
        // TeleporterInteraction.Start to see where it now leads.
        var exit = new GameObject("Teleporter").AddComponent<SceneExitController>();
        exit.destinationScene = Game.Find("moon2");
        exit.gameObject.AddComponent<TeleporterInteraction>().Start();
        return exit;
    }

    /// <summary>
    /// The cast assumes every chat message in the log is a SimpleChatMessage.
    /// </summary>
    static bool Said(string text) => Chat.log.Any(m => ((Chat.SimpleChatMessage)m).baseToken.Contains(text));
    /// <summary>
    /// The most recently tracked exit that matches, or null.
    /// </summary>
    static SceneExitController Last(Func<SceneExitController, bool> match) => InstanceTracker.GetInstancesList<SceneExitController>().LastOrDefault(match);
    static void Beside(Component placed, Vector3 spot) => Assert.InRange(Vector3.Distance(placed.transform.position, spot), 10f, 18f);
    static GameObject Placed(string name) => new(name) { transform = { position = Spot } };
    static T At<T>(T state) where T : EntityState
    {
        // Gives the state a machine on a new object at Spot before the test calls OnEnter or
        // OnExit.
        state.outer = Placed("State").AddComponent<EntityStateMachine>();
        return state;
    }

    [Fact]
    public void PrimordialTeleporterLeadsToAnUnseenFinalStageAndAnnouncesIt()
    {
        var plugin = Start();
        var locked = new ExpansionDef();
        // Giving these three scenes a required expansion leaves Prime Meridian and Commencement as
        // the finals to choose between.
        foreach (var name in new[] { "voidraid", "solutionalhaunt", "champrush" }) Game.Find(name).requiredExpansion = locked;
        var run = Game.Run<EclipseRun>();
        Play(run, "moon2", 5);
        Play(run, "meridian", 7);
        // After both Commencement and Prime Meridian have been played, the teleporter is expected
        // to keep leading to Commencement.
        Assert.Equal("moon2", Teleporter().destinationScene.cachedName);
        foreach (var five in new[] { "skymeadow", "voidstage" })
        {
            // From a stage-five map at nine clears the teleporter leads to Prime Meridian, and
            // leaving the idle state announces it in chat.
            Play(run, five, 9);
            var exit = Teleporter();
            Assert.Equal("meridian", exit.destinationScene.cachedName);
            new IdleToActive { teleporterInteraction = exit.GetComponent<TeleporterInteraction>() }.OnExit();
            Assert.True(Said("thunder, and a forsaken heir"));
        }
        for (var loop = 1; loop <= 5; loop++)
        {
            // In each loop Prime Meridian is played before the stage-five map, and the teleporter
            // then leads to Commencement.
            Play(run, "meridian", 10 * loop);
            Play(run, "skymeadow", 10 * loop + 4);
            Assert.Equal("moon2", Teleporter().destinationScene.cachedName);
            Play(run, "moon2", 10 * loop + 5);
        }
        // With both finals locked the teleporter still leads to Commencement, and a warning naming
        // Commencement is logged.
        Game.Find("moon2").requiredExpansion = Game.Find("meridian").requiredExpansion = locked;
        Play(run, "skymeadow", 59);
        Assert.Equal("moon2", Teleporter().destinationScene.cachedName);
        Assert.Contains(plugin.Log(), line => line.StartsWith("[Warning") && line.Contains("Commencement"));
    }

    [Fact]
    public void EscapeAndPlanetariumOutroOpenAPortalToStageOne()
    {
        // golemplains is switched off, so the next stage one is expected to be blackbeach.
        Start("[Stage 1]\ngolemplains = false\n");
        var run = Game.Run<EclipseRun>("moon2", 5);
        var escape = new GameObject("Escape");
        // The escape's FrogSpawner sits at Spot, and the stage-one portal is expected beside it.
        Child(Child(escape, "EscapeSequenceObjects"), "FrogSpawner").transform.position = Spot;
        escape.AddComponent<EscapeSequenceController>().BeginEscapeSequence();
        Beside(Last(e => e.doNotIncrementStageNumber), Spot);
        Assert.Equal("blackbeach", run.nextStageScene.cachedName);
        Assert.True(Said("next loop"));

        run = Game.Run<EclipseRun>("voidraid", 5);
        var raid = escape.AddComponent<VoidRaidGauntletController>();
        raid.currentDonut = new() { returnPoint = escape.transform };
        raid.SpawnOutroPortal();
        // The stage-one portal is expected beside the portal that leads to voidoutro.
        Beside(Last(e => e.doNotIncrementStageNumber), Last(e => e.destinationScene == Game.Find("voidoutro")).transform.position);
        Assert.Equal("blackbeach", run.nextStageScene.cachedName);
    }

    [Fact]
    public void FinalesRaiseTheAltarThatEndsTheRunOnce()
    {
        // Each entry gives a scene, the actions that end its finale, the ending expected once the
        // altar is used, and a chat line expected when it rises.
        var finales = new (string, Action, GameEndingDef, string)[]
        {
            ("meridian", () =>
            {
                var shrine = new GameObject("Shrine").AddComponent<ShrineRebirthController>();
                shrine.portalObject = Placed("Portal");
                new RevealRebirthShriine { isEclipse = true, _shrineController = shrine }.OnEnter();
            }, DLC2Content.GameEndings.RebirthEndingDef, "storm falls silent"),
            ("champrush", () =>
            {
                Placed("ChampRushExitPortal").AddComponent<SceneExitController>();
                var mission = new GameObject("Mission").AddComponent<ChampRushMissionController>();
                mission.CompleteReaperFight();
                // Finishing the reaper fight before the reaper has spawned must not raise the
                // altar.
                Assert.Null(Last(e => e.GetComponent<PurchaseInteraction>()));
                mission.reaperSpawned = true;
                mission.CompleteReaperFight();
            }, DLC4Content.GameEndings.CRSacrificeEndingGood, "scales are balanced"),
            ("solutionalhaunt", () => At(new SpawnEyePortal()).OnEnter(), DLC3Content.GameEndings.DecompileEnding, "Connection terminated"),
        };
        // The writer is shared across finales; after the loop its bytes are read into a client
        // copy of the shrine.
        var writer = new NetworkWriter();
        foreach (var (scene, play, ending, line) in finales)
        {
            Start();
            var run = Game.Run<EclipseRun>(scene, 5);
            InteractableSpawnCard card = null;
            // Records the interactable card of the most recent spawn, which is the altar's.
            SpawnCard.onSpawnedServerGlobal += result => card = result.spawnRequest.spawnCard as InteractableSpawnCard;
            play();
            var exit = Last(e => e.GetComponent<PurchaseInteraction>());
            var altar = exit.GetComponent<PurchaseInteraction>();
            Beside(altar, Spot);
            Assert.True(Said(line));
            // The altar card may land anywhere, uses the human hull and stays upright; the shared
            // restack card keeps its flag; the altar is named and free.
            Assert.Equal((NodeFlags.None, HullClassification.Human, false, NodeFlags.NoShrineSpawn, Altar, CostTypeIndex.None, 0),
                (card.forbiddenFlags, card.hullSize, card.orientToFloor, Shrine.forbiddenFlags, altar.displayNameToken, altar.costType, altar.cost));
            Dressed(altar.gameObject);
            altar.OnSerialize(writer, true);
            // Using the altar twice and then starting the exit must record the ending only once.
            for (var i = 0; i < 2; i++) altar.OnInteractionBegin(null);
            exit.Begin();
            Assert.Equal((ending, 1), (run.gameOverEnding, run.gameOverCount));
        }
        var onClient = UnityEngine.Object.Instantiate(Shrine.prefab);
        NetworkServer.active = false;
        // Reads the state back with the server off, first as the initial state and then as an
        // update, so the client copy must end up dressed like the server's.
        for (var i = 0; i < 2; i++) onClient.GetComponent<PurchaseInteraction>().OnDeserialize(new NetworkReader(writer.ToArray()), i == 0);
        Dressed(onClient);
    }

    static void Dressed(GameObject altar)
    {
        var model = altar.transform.Find("Model").gameObject;
        // Both the original model's renderer and its collider must be off.
        Assert.False(model.GetComponent<Renderer>().enabled || model.GetComponent<Collider>().enabled);
        var sigil = altar.transform.Find(Altar).gameObject;
        var renderer = sigil.GetComponent<MeshRenderer>();
        // The sigil's renderer is the highlight target, the altar shows the altar name, and clicks
        // on the sigil point back to the altar.
        Assert.Equal((renderer, Altar, altar), (altar.GetComponent<Highlight>().targetRenderer, altar.GetComponent<GenericDisplayNameProvider>().displayToken, sigil.GetComponent<EntityLocator>().entity));
        var beam = sigil.GetComponentsInChildren<ParticleSystem>();
        // The first beam lives 1e6 seconds without a color fade, and the second particle system
        // loops.
        Assert.Equal((1e6f, false, true), (beam[0].main.startLifetime, beam[0].colorOverLifetime.enabled, beam[1].main.loop));
        var mesh = sigil.GetComponent<MeshFilter>().sharedMesh;
        var emblem = renderer.sharedMaterials[1];
        Assert.Same(mesh, sigil.GetComponent<MeshCollider>().sharedMesh);
        // The sigil mesh has two submeshes: 36 indices (12 triangles) in stone and 6 indices (2
        // triangles) carrying an emblem material, with 28 vertices in all, shared with its
        // collider.
        Assert.Equal((Stone, 2, 36, 6, 28), (renderer.sharedMaterials[0], mesh.subMeshCount, mesh.GetTriangles(0).Length, mesh.GetTriangles(1).Length, mesh.vertices.Count));
        Assert.True(emblem != Stone && emblem.GetTexture("_EmTex") == emblem.mainTexture);
    }

    [Fact]
    public void SoulboundThresholdMonstersGetMoreHealthOnce()
    {
        Start();
        Game.Run<EclipseRun>("champrush", 5);
        int Health(string name, TeamIndex team = TeamIndex.Monster, int has = 0)
        {
            var o = new GameObject(name);
            o.AddComponent<TeamComponent>().teamIndex = team;
            var body = o.AddComponent<CharacterBody>();
            body.inventory = o.AddComponent<Inventory>();
            body.inventory.GiveItemPermanent(RoR2Content.Items.PercentMaxHealth, has);
            // Start is called twice to check that the health bonus is not given a second time.
            body.Start();
            body.Start();
            return body.inventory.GetItemCountPermanent(RoR2Content.Items.PercentMaxHealth);
        }
        // On the Soulbound threshold the reaper boss gets 80 PercentMaxHealth and other monsters
        // get 60; a monster that already has 10 keeps 10, and players get none.
        Assert.Equal((80, 60, 10, 0), (Health("ReaperBoss(Clone)"), Health("LemurianBody(Clone)"), Health("LemurianBody(Clone)", has: 10), Health("CommandoBody", TeamIndex.Player)));
    }

    [Fact]
    public void ShrineOfDescentOpensNoPortalAndKeepsTheTeleporterUsable()
    {
        Start();
        Game.Run<EclipseRun>("skymeadow", 4);
        var state = At(new OverchargingState { portalSpawnCard = Portal });
        // Finishing the overcharge opens no portal, leaves the teleporter in its
        // always-interactable charged state and records the catastrophe karma event.
        state.OnExit();
        Assert.Null(state.ritualPortal);
        Assert.IsType<TeleporterInteraction.ChargedStateAlwaysInteractable>(state.outer.state);
        Assert.Contains("SurviveMajorCatastrophe", Util.karmaEvents);
    }
}
