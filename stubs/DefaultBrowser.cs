/*
 * Stand-in for handing an address to the desktop's default browser, which Mono 6.8 fails to do on
 * Linux: Process.Start with UseShellExecute finds xdg-open on PATH but never runs it ("Cannot find
 * the specified file"). At load it patches Process.Start(ProcessStartInfo) with Harmony, so that a
 * shell-executed address runs xdg-open with it; everything else starts as before.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;

namespace PocketCrew
{
    static class DefaultBrowser
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Patch() =>
            new Harmony("PocketCrew.DefaultBrowser").Patch(typeof(Process).GetMethod(nameof(Process.Start), new[] { typeof(ProcessStartInfo) }),
                prefix: new HarmonyMethod(typeof(DefaultBrowser).GetMethod(nameof(Open), BindingFlags.NonPublic | BindingFlags.Static)));

        /// <summary>
        /// Runs xdg-open for an absolute address other than a file; the inner start does not use
        /// the shell, so it passes through.
        /// </summary>
        static bool Open(ProcessStartInfo startInfo, ref Process __result)
        {
            if (!startInfo.UseShellExecute || !Uri.TryCreate(startInfo.FileName, UriKind.Absolute, out Uri address) || address.IsFile) return true;
            __result = Process.Start(new ProcessStartInfo("xdg-open", "\"" + address.AbsoluteUri + "\"") { UseShellExecute = false });
            return false;
        }
    }
}
