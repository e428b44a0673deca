/*
 * Entry point loaded by BepInEx. On Awake it sets up logging and the settings, then installs each
 * feature's hooks. When the optional Risk Of Options plugin is present, it also adds the settings
 * to that plugin's menu.
 */
using BepInEx;
using RoR2;

namespace EclipseAllMaps
{
    [BepInPlugin(EclipseAllMapsPlugin.PluginGuid, EclipseAllMapsPlugin.PluginName, EclipseAllMapsPlugin.PluginVersion)]
    [BepInDependency(RiskOfOptionsCompat.PluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class EclipseAllMapsPlugin : BaseUnityPlugin
    {
        public const string PluginAuthor = "fennerel-ror2";
        public const string PluginName = "EclipseAllMaps";
        public const string PluginGuid = PluginAuthor + "." + PluginName;
        public const string PluginVersion = "1.1.1";

        public void Awake()
        {
            // Logging and the settings are set up before any hooks, because the hooks read them.
            Log.Init(Logger);
            ModSettings.Bind(Config);

            EclipseStagePool.Init();
            AddedMapCredits.Init();
            AddedMapProgression.Init();
            AddedMapMonsters.Init();
            AddedMapInteractables.Init();
            AlternatePathPortals.Init();
            TeleporterBosses.Init();
            HalcyonShrines.Init();
            FinalStage.Init();
            EndAltar.Init();
            DebugStart.Init();

            // This is a soft dependency: without that plugin, the menu is skipped and the settings
            // still come from the config file.
            if (RiskOfOptionsCompat.IsInstalled)
            {
                RiskOfOptionsCompat.AddOptions(ModSettings.Menu);
            }

            Log.Info($"{PluginName} {PluginVersion} ready.");
        }
    }
}
