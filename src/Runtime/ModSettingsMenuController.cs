/*
 * Adds a mod settings button next to the game's own settings button in the title menu and the
 * pause menu, and routes settings-screen events to a single mod settings panel. Each button is a
 * clone of the game's button, inserted just after it, with keyboard and gamepad navigation rewired
 * to pass through it. Clicking opens the game's settings screen, closes the menu it came from and
 * shows the panel. The panel is created on first use and recreated when the settings screen
 * hosting it changes. Methods taking a settings screen act only when that screen hosts the panel.
 */
using System;
using System.Reflection;
using HarmonyLib;
using ModSettingsMenu.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace ModSettingsMenu.Runtime
{
    public static class ModSettingsMenuController
    {
        private static Button _titleSource;
        private static Button _pauseSource;
        private static GameObject _titleButton;
        private static GameObject _pauseButton;
        private static ModSettingsPanel _panel;

        /// <summary>
        /// Private fields of the game menus, read by reflection; null when the field cannot be
        /// found, which AddTitleButton reports.
        /// </summary>
        private static readonly FieldInfo TitleSettingsButtonField = AccessTools.Field(typeof(UIMenu), "btnOpenSettings");
        private static readonly FieldInfo PauseSettingsButtonField = AccessTools.Field(typeof(UIGameMenu), "btnSettings");

        public static void AddTitleButton(Button source)
        {
            _titleButton = AddButton(_titleButton, ref _titleSource, source, true);
        }

        public static void AddTitleButton(UIMenu menu)
        {
            if (menu == null)
            {
                return;
            }

            if (TitleSettingsButtonField == null)
            {
                ModSettingsMenu.Log?.LogError("Mainframe title settings field is missing.");
                return;
            }

            Button source = GetButton(menu, TitleSettingsButtonField);
            if (source == null)
            {
                ModSettingsMenu.Log?.LogError("Mainframe title settings button is null.");
                return;
            }

            AddTitleButton(source);
        }

        public static void AddPauseButton(Button source)
        {
            _pauseButton = AddButton(_pauseButton, ref _pauseSource, source, false);
        }

        public static void CaptureInput(UISettings settings)
        {
            if (_panel != null && _panel.IsHost(settings))
            {
                _panel.RepairTabLabels();
                _panel.CaptureInput();
            }
        }

        public static void Refresh()
        {
            _panel?.Refresh();
        }

        public static void RefreshLocalizedText()
        {
            NativeUi.SetText(_titleButton, I18n.Text("menu.mod_settings"));
            NativeUi.SetText(_pauseButton, I18n.Text("menu.mod_settings"));
            _panel?.Refresh();
        }

        public static void Close(UISettings settings)
        {
            if (_panel != null && _panel.IsHost(settings))
            {
                _panel.Close();
            }
        }

        /// <summary>
        /// Returns true only when escape was used to cancel a keybind capture, so the caller can
        /// skip its own escape handling; otherwise returns false.
        /// </summary>
        public static bool HandleEscape()
        {
            if (_panel == null || !_panel.IsCapturingKeybind)
            {
                return false;
            }

            _panel.CancelKeybind();
            return true;
        }

        /// <summary>
        /// Returns the existing clone unchanged for a null source or for the same source as before;
        /// a different source replaces the old clone. Throws if the clone has no Button.
        /// </summary>
        private static GameObject AddButton(GameObject current, ref Button currentSource, Button source, bool inTitleMenu)
        {
            if (source == null)
            {
                return current;
            }
            if (current != null && currentSource == source)
            {
                return current;
            }
            if (current != null)
            {
                UnityEngine.Object.Destroy(current);
            }

            GameObject buttonObject = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent);
            buttonObject.name = "Mod Settings Button";
            // Placed directly after the source among its siblings.
            buttonObject.transform.SetSiblingIndex(source.transform.GetSiblingIndex() + 1);
            NativeUi.DisableLocalization(buttonObject);
            Button button = buttonObject.GetComponent<Button>();
            if (button == null)
            {
                UnityEngine.Object.Destroy(buttonObject);
                throw new InvalidOperationException("Cloned settings button is missing Button.");
            }

            Navigation sourceNavigation = source.navigation;
            Selectable originalDown = sourceNavigation.selectOnDown;
            // Replaced so the copied settings handler does not also run.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => Open(inTitleMenu));
            NativeUi.SetText(buttonObject, I18n.Text("menu.mod_settings"));

            // Splices the clone into vertical navigation: down from the source goes to the clone,
            // down from the clone goes to whatever was below the source, and up from that element
            // points back to the clone.
            sourceNavigation.selectOnDown = button;
            source.navigation = sourceNavigation;
            Navigation buttonNavigation = button.navigation;
            buttonNavigation.selectOnUp = source;
            buttonNavigation.selectOnDown = originalDown;
            button.navigation = buttonNavigation;
            if (originalDown != null)
            {
                Navigation originalDownNavigation = originalDown.navigation;
                originalDownNavigation.selectOnUp = button;
                originalDown.navigation = originalDownNavigation;
            }

            // Remembered so a repeat call with the same button does not clone again.
            currentSource = source;
            return buttonObject;
        }

        private static Button GetButton(object menu, FieldInfo field)
        {
            return menu == null || field == null ? null : field.GetValue(menu) as Button;
        }

        /// <summary>
        /// Exceptions are logged rather than propagated out of the click listener. Nothing changes
        /// when the game's settings screen is unavailable.
        /// </summary>
        private static void Open(bool inTitleMenu)
        {
            try
            {
                UISettings settings = Mainframe.code == null ? null : Mainframe.code.uiSettings;
                if (settings == null)
                {
                    return;
                }

                settings.Open(inTitleMenu);
                if (inTitleMenu)
                {
                    Mainframe.code.UIMenu.Close();
                }
                else if (Global.code != null)
                {
                    Global.code.uiGameMenu.Close();
                }

                // A panel tied to a different settings screen is destroyed and rebuilt on the
                // current one.
                if (_panel == null || !_panel.IsHost(settings))
                {
                    _panel?.Destroy();
                    _panel = ModSettingsPanel.Create(settings);
                }
                _panel.Show();
            }
            catch (Exception exception)
            {
                ModSettingsMenu.Log?.LogError("Failed to open mod settings: " + exception);
            }
        }
    }
}
