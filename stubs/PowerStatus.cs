/*
 * Stand-in for the power source that Mono's Windows Forms lacks on X11, where
 * SystemInformation.PowerStatus throws NotImplementedException. At load it patches that getter
 * with Harmony to answer from Linux's power-supply folder, or from the folder that
 * POCKETCREW_POWER_SUPPLY names.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using HarmonyLib;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// .NET Framework 4.8 lacks the attribute; the compiler only needs one by this name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace PocketCrew
{
    static class PowerSource
    {
        /// <summary>
        /// Runs as the exe loads, before Hold can ask for the power status.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Patch() =>
            new Harmony("PocketCrew.PowerSource").Patch(typeof(SystemInformation).GetProperty("PowerStatus").GetGetMethod(),
                prefix: new HarmonyMethod(typeof(PowerSource).GetMethod(nameof(Read), BindingFlags.NonPublic | BindingFlags.Static)));

        /// <summary>
        /// Replaces the getter: a mains supply's online file gives Online or Offline and no mains
        /// Unknown; the first battery gives its charge status and percent, and none gives
        /// NoSystemBattery.
        /// </summary>
        static bool Read(ref PowerStatus __result)
        {
            var folder = Environment.GetEnvironmentVariable("POCKETCREW_POWER_SUPPLY");
            if (string.IsNullOrEmpty(folder)) folder = "/sys/class/power_supply";
            var supplies = Directory.Exists(folder) ? Directory.GetDirectories(folder).OrderBy(d => d).ToArray() : new string[0];
            string Value(string supply, string name) { try { return File.ReadAllText(Path.Combine(supply, name)).Trim(); } catch { return ""; } }

            var mains = supplies.Where(s => Value(s, "type") == "Mains").ToArray();
            var line = mains.Length == 0 ? PowerLineStatus.Unknown : mains.Any(s => Value(s, "online") == "1") ? PowerLineStatus.Online : PowerLineStatus.Offline;
            var battery = supplies.FirstOrDefault(s => Value(s, "type") == "Battery");
            var charge = BatteryChargeStatus.NoSystemBattery;
            float percent = 1;
            if (battery != null)
            {
                int.TryParse(Value(battery, "capacity"), out int capacity);
                percent = capacity / 100f;
                // The Windows bands: high above 66 %, low under 33 %, critical under 5 %.
                charge = capacity > 66 ? BatteryChargeStatus.High : capacity < 5 ? BatteryChargeStatus.Critical | BatteryChargeStatus.Low : capacity < 33 ? BatteryChargeStatus.Low : 0;
                if (Value(battery, "status") == "Charging") charge |= BatteryChargeStatus.Charging;
            }
            __result = (PowerStatus)Activator.CreateInstance(typeof(PowerStatus), BindingFlags.NonPublic | BindingFlags.Instance, null,
                new object[] { charge, -1, percent, -1, line }, null);
            return false;
        }
    }
}
