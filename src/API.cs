using UnityEngine;

namespace WindUnifier
{
    /// <summary>
    /// Public API: other mods can read the unified wind.
    /// </summary>
    public static class API
    {
        /// <summary>True when the wind core is active and the mod is enabled.</summary>
        public static bool IsActive => WindCore.Active && WindUnifierAddon.Cfg.enabled;

        /// <summary>
        /// Returns the wind core's status unchanged. Unlike IsActive, it ignores the mod's enabled
        /// setting, so it can report a status while the mod is switched off.
        /// </summary>
        public static string Status => WindCore.Status;

        /// <summary>Unified atmospheric wind at a world point.</summary>
        public static Vector3 UnifiedWind(CelestialBody body, Part part, Vector3 position) =>
            WindCore.UnifiedWind(body, part, position);

        /// <summary>Unified wind as the player sees it.</summary>
        public static Vector3 VisualWind(CelestialBody body, Part part, Vector3 position) =>
            WindCore.VisualWind(body, part, position);
    }
}
