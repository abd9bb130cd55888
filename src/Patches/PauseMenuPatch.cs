/*
 * Harmony postfixes on the pause window call ModSettingsMenuController.AddPauseButton after Init
 * and after the Open overload taking a LazyWidgetDataBase, so the pause button is requested
 * whenever the window is built or shown.
 */
using HarmonyLib;
using LazyBearTechnology;
using ModSettingsMenu.Runtime;

namespace ModSettingsMenu.Patches
{
    [HarmonyPatch(typeof(UIGamePauseWindow))]
    internal static class PauseMenuPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch("Init")]
        private static void Init(UIGamePauseWindow __instance)
        {
            ModSettingsMenuController.AddPauseButton(__instance);
        }

        /// <summary>
        /// No priority is set here, so this postfix uses Harmony's default order among other
        /// patches on Open.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("Open", new System.Type[] { typeof(LazyWidgetDataBase) })]
        private static void Open(UIGamePauseWindow __instance)
        {
            ModSettingsMenuController.AddPauseButton(__instance);
        }
    }
}
