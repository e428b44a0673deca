/*
 * Checks that the plugin's settings are written to its config file, read back on the next start
 * and offered in the options menu. Saved parses the written file into section and key pairs with
 * the description above each value, which the tests compare with the bound entries. Game.Start
 * takes config text to seed the file and can load RiskOfOptions, so tests also cover reading
 * numbers in any culture, keeping AddedMapChance in range and dropping obsolete keys.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using Xunit;

namespace EclipseAllMaps.Tests;

public class SettingsTests
{
    // The saved file by section and key: the description above each value, and the value.
    static Dictionary<(string, string), (string Note, string Value)> Saved()
    {
        var file = new Dictionary<(string, string), (string, string)>();
        // The section is empty until the first header, and a note carries over to later keys until
        // the next "## " line.
        string section = "", note = null;
        foreach (var line in File.ReadAllLines(Game.ConfigPath))
            if (line.StartsWith("[")) section = line.Trim('[', ']');
            else if (line.StartsWith("## ")) note = line[3..];
            else if (line.Split(" = ") is [var key, var value]) file[(section, key)] = (note, value);
        return file;
    }

    [Fact]
    public void AwakeBindsEverySettingIntoTheFile()
    {
        var plugin = Game.Start();
        var file = Saved();
        var bound = ModSettings.Menu.Where(option => option.entry.ConfigFile == plugin.Config).Select(option => option.entry).ToList();
        // 19 general settings plus one on/off setting per stage map.
        Assert.Equal(19 + StageMaps.All.Length, bound.Count);
        Assert.Equal(bound.Count, file.Count);
        foreach (var entry in bound)
            Assert.Equal((entry.Description.Description, entry.DefaultValue.ToString().ToLowerInvariant()), file[(entry.Definition.Section, entry.Definition.Key)]);
        foreach (var map in StageMaps.All) Assert.Same(map.Enabled, bound.Single(entry => entry.Definition.Key == map.SceneName));
        Assert.Equal(("Sky Meadow (skymeadow): switch off to keep it out of Eclipse runs.", "true"), file[("Stage 5", "skymeadow")]);
        Assert.Equal("1", file[("General", "AddedMapChance")].Value);
        Assert.Equal("false", file[("Debug", "OnlyAddedMaps")].Value);
        Assert.DoesNotContain(plugin.Log(), line => line.Contains("Dropping"));
    }

    [Fact]
    public void SavedValuesAreReadBackOnTheNextStart()
    {
        var culture = CultureInfo.CurrentCulture;
        // German uses a decimal comma, so reading "2.5" as 2.5 shows that parsing does not follow
        // the current culture; finally restores the culture even if the start fails.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Game.Start("[General]\nAddedMapChance = 2.5\nAlloyHunterBoss = false\n\n[Stage 5]\nskymeadow = false\n");
        }
        finally { CultureInfo.CurrentCulture = culture; }
        Assert.Equal(2.5f, ModSettings.AddedMapChance.Value);
        Assert.False(ModSettings.AlloyHunterBoss.Value);
        // Settings not named in the text keep their defaults.
        Assert.True(ModSettings.AddAllMaps.Value);
        Assert.False(StageMaps.IsEnabled("skymeadow"));
        Assert.True(StageMaps.IsEnabled("helminthroost"));
        Assert.Equal("false", Saved()[("Stage 5", "skymeadow")].Value);
    }

    [Fact]
    public void AddedMapChanceIsKeptWithinRange()
    {
        // 9 is lowered to 5 and 0.01 is raised to 0.1, the slider's range, and the clamped value
        // is what gets saved.
        Game.Start("[General]\nAddedMapChance = 9\n");
        Assert.Equal(5f, ModSettings.AddedMapChance.Value);
        Assert.Equal("5", Saved()[("General", "AddedMapChance")].Value);
        ModSettings.AddedMapChance.Value = 0.01f;
        Assert.Equal(0.1f, ModSettings.AddedMapChance.Value);
        Assert.Equal("0.1", Saved()[("General", "AddedMapChance")].Value);
    }

    [Fact]
    public void OldKeysAreDroppedAndTheOthersKept()
    {
        // Two obsolete keys, one of them in a section that no longer exists, are dropped along
        // with that header, while the kept key stays false.
        var plugin = Game.Start("[Bosses]\nAlloyHunterFromStageFour = true\n\n[General]\nOldChance = 2\nAlloyHunterBoss = false\n");
        Assert.Contains("[Info   :EclipseAllMaps] Dropping 2 settings this version no longer has from the config file.", plugin.Log());
        var text = File.ReadAllText(Game.ConfigPath);
        Assert.DoesNotContain("AlloyHunterFromStageFour", text);
        Assert.DoesNotContain("OldChance", text);
        Assert.DoesNotContain("[Bosses]", text);
        Assert.Equal("false", Saved()[("General", "AlloyHunterBoss")].Value);
        Assert.False(ModSettings.AlloyHunterBoss.Value);
    }

    [Fact]
    public void OptionsMenuGetsOneOptionPerSetting()
    {
        Game.Start();
        // Without RiskOfOptions loaded no mod is registered with the menu.
        Assert.Empty(ModSettingsManager.Mods);

        Game.Start(riskOfOptions: true);
        var mod = ModSettingsManager.Mods["fennerel-ror2.EclipseAllMaps"];
        Assert.Equal("Adds every map to the normal Eclipse stage rotation.", mod.Description);
        // Menu options must match ModSettings.Menu in order, entry and label; every bool becomes a
        // checkbox.
        Assert.Equal(ModSettings.Menu.Select(option => (option.entry, option.label)), mod.Options.Select(option => (option.Entry, option.Config.name)));
        Assert.All(mod.Options.Where(option => option.Entry.DefaultValue is bool), option => Assert.IsType<CheckBoxOption>(option));
        Assert.Equal("Sky Meadow (skymeadow)", mod.Options.Single(option => option.Entry == StageMaps.All.Single(map => map.SceneName == "skymeadow").Enabled).Config.name);
        var chance = Assert.IsType<StepSliderOption>(mod.Options.Single(option => option.Entry == ModSettings.AddedMapChance));
        var slider = (StepSliderConfig)chance.Config;
        // The chance slider runs from 0.1 to 5 in steps of 0.1 and shows one decimal followed by
        // "x".
        Assert.Equal(("Added map chance", 0.1f, 5f, 0.1f, "{0:0.0}x"), (slider.name, slider.min, slider.max, slider.increment, slider.FormatString));
    }
}
