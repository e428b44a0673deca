/*
 * Checks which portals may open in Eclipse runs: the green Colossus portal from PortalSpawner, the
 * storm portal on Gilded Coast, the Alloyed portals that lead to Conduit Canyon, and the portals
 * the Commencement frog opens once fully petted. Spawner builds a PortalSpawner whose card has a
 * given name, optionally parented under a teleporter or shrine, and Rolls reads willSpawn after
 * Start. Each rule is also checked in an ordinary Run or with its setting off, where the portal is
 * expected to open again.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates.Missions.Goldshores;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace EclipseAllMaps.Tests;

public class PortalTests
{
    /// <summary>
    /// Shared across tests and replaced by each start, so log checks see only the current start.
    /// </summary>
    static EclipseAllMapsPlugin plugin;

    static PortalSpawner Spawner(string card, Component under = null, string name = "PortalSpawner")
    {
        var spawner = new GameObject(name).AddComponent<PortalSpawner>();
        spawner.portalSpawnCard = new InteractableSpawnCard { name = card };
        // The parent decides which source the spawner counts as; the log names the teleporter, the
        // Halcyon Shrine, or the spawner's own name such as GeodeSpawner.
        if (under) spawner.transform.SetParent(under.transform, false);
        return spawner;
    }

    static bool Rolls(string card, Component under = null, string name = "PortalSpawner")
    {
        var spawner = Spawner(card, under, name);
        spawner.Start();
        return spawner.willSpawn;
    }

    static Component Teleporter() => new GameObject("Teleporter").AddComponent<TeleporterInteraction>();

    [Fact]
    public void ColossusPortalsCloseOnAddedMapsAndFromEverythingButUsualTeleporters()
    {
        plugin = Game.Start();
        Game.Catalog();
        Game.Run<EclipseRun>("lemuriantemple", 1);
        // On an added map (lemuriantemple) the teleporter opens no Colossus portal, while other
        // portal cards still roll.
        Assert.False(Rolls("iscColossusPortal", Teleporter()));
        Assert.True(Rolls("iscHardwareProgPortal", Teleporter()));
        Game.Run<EclipseRun>("golemplains");
        // On a usual map only the teleporter may open it, not a Halcyon Shrine or a GeodeSpawner.
        Assert.True(Rolls("iscColossusPortal", Teleporter()));
        Assert.False(Rolls("iscColossusPortal", new GameObject("Shrine").AddComponent<HalcyoniteShrineInteractable>()));
        Assert.False(Rolls("iscColossusPortal", name: "GeodeSpawner"));
        Assert.Contains("[Info   :EclipseAllMaps] lemuriantemple: no green Colossus portal from the teleporter.", plugin.Log());
        Assert.Contains("[Info   :EclipseAllMaps] golemplains: no green Colossus portal from the Halcyon Shrine.", plugin.Log());
        Assert.Contains("[Info   :EclipseAllMaps] golemplains: no green Colossus portal from the GeodeSpawner.", plugin.Log());

        // An ordinary run, or the NoColossusPortals setting off, lets the portal roll again.
        Game.Run<Run>("lemuriantemple", 1);
        Assert.True(Rolls("iscColossusPortal", Teleporter()));
        Game.Run<EclipseRun>("lemuriantemple", 1);
        ModSettings.NoColossusPortals.Value = false;
        Assert.True(Rolls("iscColossusPortal", Teleporter()));
        Assert.True(Rolls("iscColossusPortal", name: "GeodeSpawner"));
    }

    [Fact]
    public void GildedCoastOpensNoStormPortalWhileThePoolIsActive()
    {
        Game.Start();
        Game.Catalog();
        Game.Run<EclipseRun>("goolake", 1);
        // In an Eclipse run on goolake the storm tier is never valid; in an ordinary run it is
        // valid unless stormTierValid is already false.
        Assert.False(new Exit().IsValidStormTier());
        Game.Run<Run>("goolake", 1);
        Assert.True(new Exit().IsValidStormTier());
        Assert.False(new Exit { stormTierValid = false }.IsValidStormTier());
    }

    [Fact]
    public void AlloyedPortalsOpenOnlyToConduitCanyonWhileItIsOn()
    {
        plugin = Game.Start();
        Game.Catalog();
        Game.Run<EclipseRun>("frozenwall", 2);
        bool Switch(string card, bool to)
        {
            var spawner = Spawner(card);
            // willSpawn starts opposite to the requested value, so the result shows whether the
            // switch took effect or was overridden.
            spawner.willSpawn = !to;
            spawner.OnWillSpawnUpdated(to);
            return spawner.willSpawn;
        }
        // The Haunt portal is refused, and the Conduit Canyon portal is allowed only while that
        // map is enabled. Switching off stays off, the Colossus portal is not affected, and
        // exactly two refusals are logged.
        Assert.False(Switch("iscHardwareProgPortal_Haunt", true));
        Assert.True(Switch("iscHardwareProgPortal", true));
        StageMaps.All.First(map => map.SceneName == "conduitcanyon").Enabled.Value = false;
        Assert.False(Switch("iscHardwareProgPortal", true));
        Assert.False(Switch("iscHardwareProgPortal_Haunt", false));
        Assert.True(Switch("iscColossusPortal", true));
        Assert.Equal(2, plugin.Log().Count(line => line.StartsWith("[Info   :EclipseAllMaps] frozenwall: no portal down the Alloyed path")));
        // With the NoSolutionalHauntPortals setting off, the Haunt portal may open.
        ModSettings.NoSolutionalHauntPortals.Value = false;
        Assert.True(Switch("iscHardwareProgPortal_Haunt", true));
    }

    // Pets Commencement's frog in full; gives what was spawned, by name.
    static List<GameObject> PetFrog(Run run, params string[] flags)
    {
        var spawned = new List<GameObject>();
        // The handler is not removed, so later spawns in the same test are collected too.
        SpawnCard.onSpawnedServerGlobal += result => spawned.Add(result.spawnedInstance);
        foreach (var flag in flags) run.SetEventFlag(flag);
        new GameObject("DirectorCore").AddComponent<DirectorCore>();
        var prefab = new GameObject("ColossusPortal");
        var exit = prefab.AddComponent<SceneExitController>();
        // The registered prefab is set to the alternate path and the run's next stage; the spawned
        // copy must have both cleared and lead to Prime Meridian.
        exit.isAlternatePath = exit.useRunNextStageScene = true;
        Addressables.Register("RoR2/DLC2/iscColossusPortal.asset", new InteractableSpawnCard { name = "iscColossusPortal", prefab = prefab });
        Addressables.Register("RoR2/DLC3/SolusWebPortal.prefab", new GameObject("SolusWebPortal"));
        var frog = new GameObject("Frog").AddComponent<FrogController>();
        frog.transform.position = new Vector3(5f, 2f, 0f);
        // maxPets - 1 pets must open nothing; the final pet opens the portals.
        for (int i = 1; i < frog.maxPets; i++) frog.Pet(null);
        Assert.Empty(spawned);
        frog.Pet(null);
        return spawned;
    }

    static string[] Names(List<GameObject> spawned) => spawned.Select(portal => portal.name).ToArray();

    static void StartAtCommencement(bool withSanctum = true)
    {
        plugin = Game.Start();
        var scenes = Game.Catalog().ToList();
        // solusweb is added so that Neural Sanctum can be reached; without it the scene cannot be
        // had.
        if (withSanctum) scenes.Add(Game.Scene("solusweb", 0));
        SceneCatalog.SetSceneDefs(scenes.ToArray());
    }

    [Fact]
    public void FullyPettedFrogOpensPortalsToPrimeMeridianAndNeuralSanctum()
    {
        StartAtCommencement();
        var spawned = PetFrog(Game.Run<EclipseRun>("moon2", 4));
        // Prime Meridian's portal comes first, then Neural Sanctum's; both are 10 to 40 units from
        // the frog, and each is announced in chat.
        Assert.Equal(new[] { "ColossusPortal(Clone)", "SolusWebPortal(Clone)" }, Names(spawned));
        var exit = spawned[0].GetComponent<SceneExitController>();
        Assert.False(exit.isAlternatePath || exit.useRunNextStageScene);
        Assert.Equal(Game.Find("meridian"), exit.destination);
        foreach (var portal in spawned)
            Assert.InRange(Vector3.Distance(portal.transform.position, new Vector3(5f, 2f, 0f)), 10f, 40f);
        Assert.Equal(new[] { "PORTAL_STORM_OPEN", "PORTAL_SOLUSSHOP_OPEN" }, Chat.log.Cast<Chat.SimpleChatMessage>().Select(m => m.baseToken));
        Assert.Contains("[Info   :EclipseAllMaps] Commencement: the frog opened a portal to Neural Sanctum.", plugin.Log());
    }

    [Fact]
    public void FrogOpensNoPortalPastItsBossOrWhereTheSceneCannotBeHad()
    {
        StartAtCommencement();
        // A run flag blocks each portal past its boss: FalseSonBossComplete blocks Prime Meridian
        // and SolusHeartBeaten blocks Neural Sanctum. With neither scene to be had, or in an
        // ordinary run, nothing opens and nothing is said.
        Assert.Equal(new[] { "SolusWebPortal(Clone)" }, Names(PetFrog(Game.Run<EclipseRun>("moon2", 4), "FalseSonBossComplete")));
        StartAtCommencement();
        Assert.Equal(new[] { "ColossusPortal(Clone)" }, Names(PetFrog(Game.Run<EclipseRun>("moon2", 4), "SolusHeartBeaten")));
        StartAtCommencement(withSanctum: false);
        var run = Game.Run<EclipseRun>("moon2", 4);
        Game.Find("meridian").requiredExpansion = new RoR2.ExpansionManagement.ExpansionDef();
        Assert.Empty(PetFrog(run));
        StartAtCommencement();
        Assert.Empty(PetFrog(Game.Run<Run>("moon2", 4)));
        Assert.Empty(Chat.log);
    }
}
