/*
 * Hooks the game's settings, title and world menus so the mod settings screen can use an instance
 * of the game's SettingsMenu component. A prefix that returns false skips the game method. Back
 * and world-menu close go to ModSettingsMenuController first and reach the game only when it does
 * not handle them. Category switching and OnDisable are skipped entirely on the instance whose
 * GameObject is named "ModSettingsMenu". TryCreate is called from title menu Start and OnEnable
 * and from world menu Awake.
 */
using HarmonyLib;
using UnityEngine.SceneManagement;
using ModSettingsMenu.Runtime;

namespace ModSettingsMenu.Patches;

[HarmonyPatch(typeof(SettingsMenu), "SettingBackEvent")]
public static class SettingsMenuPatch
{
    [HarmonyPrefix]
    public static bool Prefix(SettingsMenu __instance)
    {
        return !ModSettingsMenuController.HandleSettingsBack(__instance);
    }
}

[HarmonyPatch(typeof(SettingsMenu), "SwapToCatagory")]
public static class SettingsMenuSwapPatch
{
    [HarmonyPrefix]
    public static bool Prefix(SettingsMenu __instance)
    {
        return !SettingsMenuGuard.IsModMenu(__instance);
    }
}

[HarmonyPatch(typeof(SettingsMenu), "OnDisable")]
public static class SettingsMenuDisablePatch
{
    [HarmonyPrefix]
    public static bool Prefix(SettingsMenu __instance)
    {
        return !SettingsMenuGuard.IsModMenu(__instance);
    }
}

internal static class SettingsMenuGuard
{
    public static bool IsModMenu(SettingsMenu? menu)
    {
        // Unity's overloaded null check is used so a destroyed menu counts as null.
        var gameObject = menu == null ? null : menu.gameObject;
        return gameObject != null && gameObject.name == "ModSettingsMenu";
    }
}

[HarmonyPatch(typeof(TitleMenu))]
public static class TitleMenuPatch
{
    [HarmonyPatch("Start"), HarmonyPostfix]
    public static void StartPostfix(TitleMenu __instance)
    {
        ModSettingsMenuController.TryCreate(__instance);
    }

    [HarmonyPatch("OnEnable"), HarmonyPostfix]
    public static void OnEnablePostfix(TitleMenu __instance)
    {
        ModSettingsMenuController.TryCreate(__instance);
    }
}

[HarmonyPatch(typeof(WorldMenuManager))]
public static class WorldMenuManagerPatch
{
    [HarmonyPatch("Awake"), HarmonyPostfix]
    public static void AwakePostfix(WorldMenuManager __instance)
    {
        ModSettingsMenuController.TryCreate(__instance);
    }

    [HarmonyPatch("CloseMenu"), HarmonyPrefix]
    public static bool CloseMenuPrefix()
    {
        return !ModSettingsMenuController.HandleWorldMenuClose();
    }
}
