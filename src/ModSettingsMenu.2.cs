/*
 * Entry point of a BepInEx IL2CPP plugin that wires language-change and registry refresh events so
 * both refresh localized menu text, registers two types with the IL2CPP injector, then applies
 * Harmony patches found in its own assembly. A failure anywhere in loading is logged, not
 * rethrown; a failing patch type is logged and skipped.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BigWalkLocalizationAPI.Api;
using HarmonyLib;
using ModSettingsMenu.Api;
using ModSettingsMenu.Localization;
using ModSettingsMenu.Runtime;
using Il2CppInterop.Runtime.Injection;

namespace ModSettingsMenu;

[BepInPlugin("IxtaVex.BigWalk.ModSettingsMenu", "ModSettingsMenu", "1.1.5")]
[BepInDependency("IxtaVex.BigWalk.LocalizationAPI", ">=1.1.0")]
public class ModSettingsMenu : BasePlugin
{
    private Harmony _harmony;
    internal static BepInEx.Logging.ManualLogSource Logger { get; private set; }

    public override void Load()
    {
        // Set first, since every later step, including the catch block, logs through it.
        Logger = Log;
        try
        {
            LocalizationApi.LanguageChanged += OnLanguageChanged;
            ModSettingsRegistry.RefreshRequested += RefreshMenus;
            Logger.LogInfo("=============================================");
            Logger.LogInfo($"ModSettingsMenu {I18n.Text("plugin.initializing")}");
            Logger.LogInfo($"{I18n.Text("plugin.author_prefix")}Snowfield Works(https://profile.example/)");
            // Injected types must be registered before IL2CPP can create instances of them.
            ClassInjector.RegisterTypeInIl2Cpp<ModSettingsInput>();
            ClassInjector.RegisterTypeInIl2Cpp<RecoveryLoop>();
            _harmony = new Harmony("IxtaVex.BigWalk.ModSettingsMenu");
            PatchOwn();
            Logger.LogInfo($"ModSettingsMenu {I18n.Text("plugin.initialized")}");
            Logger.LogInfo("=============================================");
        }
        catch (Exception ex) { Logger.LogError($"Failed to initialize Mod Settings Menu: {ex}"); }
    }

    private void PatchOwn()
    {
        foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
        {
            try
            {
                // Only types declaring [HarmonyPatch] themselves count, because inherited
                // attributes are excluded.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;

                _harmony.CreateClassProcessor(type).Patch();
            }
            catch (Exception ex) { Logger.LogError($"Failed to patch {type.FullName}: {ex}"); }
        }
    }

    /// <summary>
    /// The language argument is ignored; any change refreshes every menu.
    /// </summary>
    private static void OnLanguageChanged(string _) => RefreshMenus();

    private static void RefreshMenus() => ModSettingsMenuController.RefreshLocalizedText();
}
