using RoR2;
using UnityEngine;

namespace EclipseAllMaps
{
    // A map added to the eclipse stage pool; stage, if set, stands in for its stage order.
    sealed class AddedMap
    {
        internal readonly string SceneName;
        readonly int? stage;

        internal AddedMap(string sceneName, int? stage = null)
        {
            SceneName = sceneName;
            this.stage = stage;
        }

        // Whether the map is enabled in the settings.
        internal bool Enabled => StageMaps.IsEnabled(SceneName);

        // The stage the map counts as: its fixed stage, or else the scene's stage order.
        internal int StageOf(SceneDef sceneDef) => stage ?? sceneDef.stageOrder;
    }

    static class AddedMaps
    {
        /// <summary>
        /// Order matters only for lookups: the first map whose scene or looped scene matches is
        /// returned.
        /// </summary>
        internal static readonly AddedMap[] All =
        [
            new("lemuriantemple"),
            new("habitat"),
            new("conduitcanyon"),
            new("voidstage", stage: 5),
        ];

        // The added map for a scene or for its looped variant.
        internal static AddedMap Of(SceneDef scene)
        {
            if (!scene) return null;
            foreach (AddedMap map in All)
            {
                SceneDef sceneDef = SceneCatalog.FindSceneDef(map.SceneName);
                // A scene missing from the catalog is skipped instead of matching a null scene.
                if (sceneDef && (scene == sceneDef || scene == sceneDef.loopedSceneDef)) return map;
            }
            return null;
        }

        // The map the run is in, or null when the eclipse pool is not in play.
        internal static AddedMap InPlay()
        {
            AddedMap map = Of(SceneCatalog.mostRecentSceneDef);
            // A map disabled in settings counts as not in play, as does any run without the
            // eclipse pool.
            return map is { Enabled: true } && EclipseStagePool.IsActive(Run.instance) ? map : null;
        }
    }
}
