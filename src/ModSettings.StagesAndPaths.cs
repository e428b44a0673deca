/*
 * Declares the mod's stage, path and general on/off switches as static ConfigEntry<bool> fields
 * and registers them in BindMore, grouped under the sections General, Void Locus, Conduit Canyon,
 * Colossus Path and Alloyed Path. The fields stay null until BindMore has run, so any code that
 * reads a .Value needs BindMore to have run first, AppliesTo included. AppliesTo gates by run
 * type. An EclipseRun always passes, and a live run whose exact type is Run passes only with
 * AlsoInNormalRuns on. Any other subclass of Run never passes. In that expression && binds tighter
 * than ||, and the bare run operand is Unity's null-or-destroyed test.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RoR2;

namespace EclipseAllMaps {
    internal static partial class ModSettings {
        /// <summary>
        /// The only switch in this file that defaults to off; when on, AppliesTo also accepts runs
        /// whose type is exactly Run, while an EclipseRun passes either way.
        /// </summary>
        internal static ConfigEntry<bool> AlsoInNormalRuns;
        internal static ConfigEntry<bool> BalanceCredits;
        internal static ConfigEntry<bool> VoidLocusTeleporter;
        internal static ConfigEntry<bool> VoidLocusMonsters;
        internal static ConfigEntry<bool> VoidLocusInteractables;
        internal static ConfigEntry<bool> ConduitCanyonToStage5;
        internal static ConfigEntry<bool> RobotBosses;
        internal static ConfigEntry<bool> NoColossusPortals;
        internal static ConfigEntry<bool> FrogPortalToPrimeMeridian;
        internal static ConfigEntry<bool> WeakerHalcyonShrines;
        internal static ConfigEntry<bool> NoSolutionalHauntPortals;
        internal static ConfigEntry<bool> FrogPortalToNeuralSanctum;

        // The rest of the settings, registered here with the label the Risk of Options menu uses.
        // Bound by Bind after the map switches and before the Debug settings.
        private static void BindMore(ConfigFile config) {
            // The section and key strings, not the field name, identify the value in the config
            // file. A field can be renamed without effect, but changing a key or section leaves a
            // value saved under the old one unmatched and brings back the default.
            AlsoInNormalRuns = Bind(config, "General", "AlsoInNormalRuns", "Also in normal runs", false,
                "Applies the mod to normal runs as well as Eclipse. Void Locus is then changed wherever you reach it, through a void portal too.");
            BalanceCredits = Bind(config, "General", "BalanceCredits", "Balance chest and monster credits", true,
                "Gives each added map the median chest and monster credits of its stage (Void Locus's chest credits go from 220 to 545). Off keeps each map's own.");
            VoidLocusTeleporter = Bind(config, "Void Locus", "PrimordialTeleporter", "Primordial Teleporter", true,
                "Replaces Void Locus's Deep Void Signals with a Primordial Teleporter to Commencement (Mithrix), as on Sky Meadow. Off keeps the signals, so a run that rolls Void Locus ends with Voidling in the Planetarium.");
            VoidLocusMonsters = Bind(config, "Void Locus", "StageFiveMonsters", "Stage 5 monsters", true,
                "On the first loop, Void Locus spawns half Sky Meadow's monsters and half its own, without Void Jailers. Off, or after a loop, it spawns only its own void monsters.");
            VoidLocusInteractables = Bind(config, "Void Locus", "StageFiveInteractables", "Stage 5 interactables", true,
                "Gives Void Locus Sky Meadow's chests, shrines, printers and drones, with its own void interactables about as common as chests. Off keeps only Void Cradles, Void Potentials and Stalks.");
            ConduitCanyonToStage5 = Bind(config, "Conduit Canyon", "TeleporterToStageFive", "Teleporter to stage 5", true,
                "Conduit Canyon's teleporter leads to stage 5. Off, it leads down the Alloyed path to Solutional Haunt, as in vanilla.");
            // The three pieces are joined with +, and each one after the first starts with a
            // space, so the sentences stay apart in the single description string; the Colossus
            // Path and Alloyed Path descriptions below are built the same way.
            RobotBosses = Bind(config, "Conduit Canyon", "RobotBosses", "Robot bosses", true,
                "Conduit Canyon's teleporter boss is a Solus Control Unit, Alloy Worship Unit, Solus Amalgamator or Alloy Hunter, each as likely, in one fight." +
                " The Alloy Worship Unit and the Alloy Hunter come one at a time, as with Alloy Hunter as a normal boss." +
                " Off, the boss is its usual Solus Amalgamator, or the Alloy Hunter with that setting on; with both off, vanilla's scripted two-boss fight stays.");
            NoColossusPortals = Bind(config, "Colossus Path", "NoGreenPortals", "No green portals", true,
                "No green portal down the Colossus path opens: not from Reformed Altar's and Treeborn Colony's teleporters, Halcyon Shrines, Gilded Coast or the Bazaar's geodes," +
                " so the run stays on the stage rotation. Off, they open as in vanilla.");
            FrogPortalToPrimeMeridian = Bind(config, "Colossus Path", "FrogPortalToPrimeMeridian", "Frog portal to Prime Meridian", true,
                "After Mithrix, petting Commencement's frog 10 times also opens a green portal to Prime Meridian (False Son), next to the void one.");
            WeakerHalcyonShrines = Bind(config, "Colossus Path", "WeakerHalcyonShrinesFromStageFour", "Weaker Halcyon Shrines from stage 4", true,
                "From stage 4 on, a Halcyon Shrine's monster waves get half the credits, and its Halcyonite half the bonus from the gold drained: at most x5.2 health and x2.75 damage instead of x10 and x4.75. Its cost and reward stay vanilla.");
            NoSolutionalHauntPortals = Bind(config, "Alloyed Path", "NoSolutionalHauntPortals", "No Solutional Haunt portals", true,
                "Solved access codes and Siren's Call open no portal to Solutional Haunt, so the run stays on the stage rotation; the access codes' extra boss and item stay." +
                " A stage 3's access codes still open their portal to Conduit Canyon, a stage 4 of the rotation, unless Conduit Canyon is switched off. Off, they open as in vanilla.");
            FrogPortalToNeuralSanctum = Bind(config, "Alloyed Path", "FrogPortalToNeuralSanctum", "Frog portal to Neural Sanctum", true,
                "After Mithrix, petting Commencement's frog 10 times also opens a portal to Neural Sanctum (Solus Heart), next to the void one. Accepting Solus Heart's offering ends the run with a win. Needs the Alloyed Collective DLC.");
        }

        // Whether the mod changes this run's pools and portals. Eclipse runs only, unless AlsoInNormalRuns is on, which
        // adds plain runs, but no other kind of run.
        internal static bool AppliesTo(Run run) =>
            run is EclipseRun || AlsoInNormalRuns.Value && run && run.GetType() == typeof(Run);
    }
}
