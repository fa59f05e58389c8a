/*
 * Reads two boolean config entries from a loaded CheatEnabler plugin by reflection and exposes
 * them as InstantBuild and ArchitectMode. While a field is still unknown, each read can trigger a
 * probe of loaded assemblies, at most once every 3000 ticks; fields found are cached for good.
 * After the first successful find, both values are logged once. If the plugin or a field is
 * absent, the read yields false.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;

namespace AutoMiner
{
    /// <summary>Optional CheatEnabler engine toggles, read by reflection when that plugin is loaded.</summary>
    internal static class CheatEnablerCompat
    {
        /// <summary>
        /// Null until found; while null, reads keep triggering throttled probes.
        /// </summary>
        private static FieldInfo immediate, architect;
        /// <summary>
        /// long.MinValue marks that no probe has run yet.
        /// </summary>
        private static long lastProbe = long.MinValue;
        /// <summary>
        /// Makes sure the detection note is written only once.
        /// </summary>
        private static bool reported;

        internal static bool InstantBuild => Read(ref immediate, "ImmediateEnabled");
        internal static bool ArchitectMode => Read(ref architect, "ArchitectModeEnabled");

        private static bool Read(ref FieldInfo field, string name)
        {
            if (field == null)
                Probe();
            // The fields are static, so GetValue takes null; a value of another type casts to null
            // and reads as false.
            var value = field?.GetValue(null) as ConfigEntry<bool>;
            if (!reported && (immediate != null || architect != null))
            {
                reported = true;
                AutoMinerPlugin.Note($"cheat-enabler detected: instant={Value(immediate)}, architect={Value(architect)}");
            }
            return value != null && value.Value;
        }

        private static bool? Value(FieldInfo field) => (field?.GetValue(null) as ConfigEntry<bool>)?.Value;

        private static void Probe()
        {
            int now = Environment.TickCount;
            // The difference is taken in 32 bits, so it stays right when the tick count wraps. The
            // MinValue check lets the first probe through whatever the tick count is.
            if (unchecked(now - (int)lastProbe) < 3000 && lastProbe != long.MinValue)
                return;
            lastProbe = now;
            // Stops at the first matching assembly that yields either field.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name = assembly.GetName().Name;
                if (name == null || !name.StartsWith("CheatEnabler", StringComparison.OrdinalIgnoreCase))
                    continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException error) { types = Array.FindAll(error.Types, t => t != null); }
                foreach (Type type in types)
                {
                    if (type == null)
                        continue;
                    immediate ??= ConfigField(type, "ImmediateEnabled");
                    architect ??= ConfigField(type, "ArchitectModeEnabled");
                }
                if (immediate != null || architect != null)
                    break;
            }
        }

        private static FieldInfo ConfigField(Type type, string name)
        {
            FieldInfo field = type.GetField(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            // The field type must be exactly ConfigEntry<bool>.
            return field != null && field.FieldType == typeof(ConfigEntry<bool>) ? field : null;
        }
    }
}
