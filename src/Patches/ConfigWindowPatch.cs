/*
 * Hooks the game's settings window and window input controller so the mod menu controller sees
 * each close, late update and input update.
 */
using BepInEx.Configuration;
using HarmonyLib;
using ModSettingsMenu.Configuration;
using ModSettingsMenu.Runtime;
using UnityEngine;

namespace ModSettingsMenu.Patches;

[HarmonyPatch(typeof(UIGameSettingsWindow))]
internal static class SettingsWindowPatch
{
    [HarmonyPrefix]
    [HarmonyPatch("Close")]
    private static void Close(UIGameSettingsWindow __instance) => ModSettingsMenuController.Close(__instance);

    /// <summary>
    /// Harmony skips the original LateUpdate whenever the controller returns false.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch("LateUpdate")]
    private static bool LateUpdate(UIGameSettingsWindow __instance) => ModSettingsMenuController.Update(__instance);
}

[HarmonyPatch(typeof(LazyWindowInputController), "Update")]
internal static class WindowInputPatch
{
    private static bool Prefix(LazyWindowInputController __instance) => ModSettingsMenuController.CaptureInput(__instance);
}
