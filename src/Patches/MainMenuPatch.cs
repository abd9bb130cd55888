/*
 * Harmony postfixes on the main menu window call ModSettingsMenuController.AddTitleButton after
 * Init and after Open, so the title button is requested both when the window is built and each
 * time it opens.
 */
using BepInEx;
using HarmonyLib;
using LazyBearTechnology;
using ModSettingsMenu.Runtime;

namespace ModSettingsMenu.Patches
{
    [HarmonyPatch(typeof(UIMainMenuWindow))]
    internal static class MainMenuPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch("Init")]
        private static void Init(UIMainMenuWindow __instance)
        {
            ModSettingsMenuController.AddTitleButton(__instance);
        }

        /// <summary>
        /// Priority.Last makes this postfix run after any other Harmony postfixes on the same Open
        /// overload.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("Open", new System.Type[] { typeof(LazyWidgetDataBase) })]
        [HarmonyPriority(Priority.Last)]
        private static void Open(UIMainMenuWindow __instance)
        {
            ModSettingsMenuController.AddTitleButton(__instance);
        }
    }
}
