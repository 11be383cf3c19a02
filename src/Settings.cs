/*
 * Holds the mod's tunable values, with defaults set in the field initializers. Load starts from
 * those defaults and reads only the first WINDUNIFIER_CONFIG node in the game database. A key is
 * overwritten only when it is present and parses, so a missing or malformed entry keeps its
 * default. If an exception is thrown while loading, it is logged as a warning and the instance is
 * returned with whatever values were read before the failure.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace WindUnifier
{
    public class Settings
    {
        public bool enabled = true;
        public float weight = 0.55f;
        public float eveCloudGain = 0.25f;
        public float maxTotal = 250f;
        public float nfTakeoverK = 1f;
        public bool debugHud;
        public bool onlyKerbin = true;

        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes("WINDUNIFIER_CONFIG");
                if (nodes == null || nodes.Length == 0)
                {
                    Debug.Log("[WindUnifier] no WINDUNIFIER_CONFIG, using defaults");
                    return s;
                }
                // Any further WINDUNIFIER_CONFIG nodes are ignored.
                ConfigNode node = nodes[0];
                ReadBool(node, "enabled", ref s.enabled);
                ReadFloat(node, "weight", ref s.weight);
                ReadFloat(node, "eveCloudGain", ref s.eveCloudGain);
                ReadFloat(node, "maxTotal", ref s.maxTotal);
                ReadFloat(node, "nfTakeoverK", ref s.nfTakeoverK);
                ReadBool(node, "debugHud", ref s.debugHud);
                ReadBool(node, "onlyKerbin", ref s.onlyKerbin);
                // Only nfTakeoverK is range-limited, to 0..1: a configured 1.5 becomes 1 and -0.2
                // becomes 0. The other floats are used as read.
                s.nfTakeoverK = Mathf.Clamp01(s.nfTakeoverK);
                Debug.Log("[WindUnifier] config loaded (nfTakeoverK=" + s.nfTakeoverK.ToString("F2") + ")");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[WindUnifier] config load failed: " + e.Message);
            }
            return s;
        }

        static void ReadFloat(ConfigNode node, string key, ref float value)
        {
            if (!node.HasValue(key)) return;
            float parsed;
            // Parsing uses the invariant culture, so "0.55" reads the same under any system
            // locale.
            if (float.TryParse(node.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                value = parsed;
        }

        static void ReadBool(ConfigNode node, string key, ref bool value)
        {
            if (!node.HasValue(key)) return;
            bool parsed;
            // bool.TryParse accepts only "true" or "false", in any case. A value such as "1"
            // leaves the default in place.
            if (bool.TryParse(node.GetValue(key), out parsed))
                value = parsed;
        }
    }
}
