using BepInEx.Configuration;

namespace EclipseAllMaps {
  // One scene and its config switch.
  internal sealed class StageMap {
    // The stage a run can first reach this scene at, and the scene's in-game name.
    internal readonly int Stage;
    internal readonly string SceneName;
    internal readonly string Label;
    readonly string note;

    internal StageMap(int stage, string sceneName, string name, string note = "") {
      Stage = stage;
      SceneName = sceneName;
      // Example: "Sky Meadow (skymeadow)".
      Label = name + " (" + sceneName + ")";
      this.note = note;
    }

    // Whether this scene is switched on, by config.
    internal ConfigEntry<bool> Enabled { get; private set; }

    // Writes the switch to the Eclipse config, grouped by the stage it comes in on.
    internal void Bind(ConfigFile config) {
      // The section is the stage and the key is the scene name, so two maps sharing a scene name
      // would share one switch.
      Enabled = config.Bind(
        $"Stage {Stage}",
        SceneName,
        true,
        Label + ": switch off to keep it out of Eclipse runs." + note);
    }
  }
}
