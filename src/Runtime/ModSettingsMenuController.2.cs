/*
 * Adds a mod settings entry beside the game's native settings button on the title menu and on both
 * the host and client pause menus. Clicking an entry hides that menu and shows a ModSettingsPanel
 * instead. Update and Late run at most once per frame and drive whichever panel is open. Frame
 * stamps stop one back press from closing two layers when native handlers (HandleSettingsBack,
 * HandleWorldMenuClose) and Update all see it. An exception while opening or updating a panel
 * hides the panels and shows a RecoverySettingsPanel; closing it returns to the title or pause
 * menu that was in use.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using ModSettingsMenu.Localization;
using SemanticVersioning;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModSettingsMenu.Runtime
{
    public static class ModSettingsMenuController
    {
        private static TitleMenu _titleMenu;
        private static GameObject _titleButton;
        private static ModSettingsPanel _mainPanel;
        private static WorldMenuManager _worldMenu;
        private static GameObject _hostButton;
        private static GameObject _clientButton;
        private static ModSettingsPanel _pausePanel;
        private static GameObject _pauseRoot;
        /// <summary>
        /// Frame number in which a back press meant for the pause panel was consumed, or -1.
        /// HandleWorldMenuClose and Update compare it with Time.frameCount so a single press closes
        /// at most one layer.
        /// </summary>
        private static int _handledPauseBackFrame = -1;
        /// <summary>
        /// Frame number in which a back press was consumed by a panel's own Update or by cancelling
        /// a text edit. Later back handling in that same frame stops early.
        /// </summary>
        private static int _handledTextBackFrame = -1;
        /// <summary>
        /// Language seen at the last RefreshLocalizedText. Update compares it case-insensitively
        /// with the current language to detect a switch.
        /// </summary>
        private static string _lastLanguage;
        /// <summary>
        /// Frame stamps for Update and Late, so repeated calls within one frame do nothing after
        /// the first.
        /// </summary>
        private static int _lastUpdateFrame = -1;
        private static int _lastLateFrame = -1;
        private static RecoverySettingsPanel _recovery;
        /// <summary>
        /// True when recovery replaced the pause panel and false when it replaced the main panel.
        /// CloseRecovery reads it to decide which menu to restore.
        /// </summary>
        private static bool _recoveryPause;

        public static void TryCreate(TitleMenu menu)
        {
            Transform row = null;
            GameObject source = null;
            try
            {
                if (menu == null) return;
                // A fallback button left by an earlier failed attempt is destroyed, so this call
                // can try again to build the full entry.
                if (_titleButton != null && _titleButton.name == "Mod Settings Fallback")
                {
                    UnityEngine.Object.Destroy(_titleButton);
                    _titleButton = null;
                }
                // The entry already exists for this same menu, so repeated calls do nothing.
                if (_titleButton != null && _titleMenu == menu) return;

                row = menu.transform.Find("StartButtons");
                // StartButtons may also sit under the menu's parent at TitleMenu/StartButtons.
                if (row == null && menu.transform.parent != null) row = menu.transform.parent.Find("TitleMenu/StartButtons");
                if (row == null) throw new InvalidOperationException("Main menu StartButtons was not found.");
                source = NativeUi.Require(row, "SettingsButton").gameObject;
                _titleMenu = menu;
                _titleButton = CreateEntry(source, row, OpenMainMenu);
                _titleButton.name = "ModSettingsButton";
                AttachInput(menu.gameObject);
                LayoutMainButtons(row);
                RefreshLocalizedText();
            }
            catch (Exception ex)
            {
                ModSettingsMenu.Logger.LogError($"Failed to create the main menu mod settings entry: {ex}");
                // A fallback is built only when the failure came after the row and source button
                // were found and this menu was recorded. If CreateFallback returns null,
                // _titleButton stays null and the next call tries again.
                if (_titleMenu == menu && _titleButton == null && source != null && row != null)
                {
                    _titleButton = CreateFallback(source, row, OpenMainMenu);
                    LayoutMainButtons(row);
                }
            }
        }

        public static void TryCreate(WorldMenuManager menu)
        {
            Transform hostSource = null;
            Transform clientSource = null;
            try
            {
                // All four references are required, because each pause menu gets its own entry and
                // the panel is built from settingsMenu.
                if (menu == null || menu.settingsMenu == null || menu.pauseMenuHost == null || menu.pauseMenuClient == null) return;
                if (_hostButton != null && _hostButton.name == "Mod Settings Fallback")
                {
                    UnityEngine.Object.Destroy(_hostButton);
                    UnityEngine.Object.Destroy(_clientButton);
                    _hostButton = null;
                    _clientButton = null;
                }
                if (_hostButton != null && _worldMenu == menu) return;

                hostSource = NativeUi.Require(menu.pauseMenuHost.transform, "LayoutContainer/Settings");
                clientSource = NativeUi.Require(menu.pauseMenuClient.transform, "LayoutContainer/Settings");
                _worldMenu = menu;
                // Each lambda captures its own PauseMenu, so each button opens the panel with its
                // own menu recorded as the one to restore.
                _hostButton = CreateEntry(hostSource.gameObject, hostSource.parent, () => OpenPauseMenu(menu.pauseMenuHost));
                _clientButton = CreateEntry(clientSource.gameObject, clientSource.parent, () => OpenPauseMenu(menu.pauseMenuClient));
                _hostButton.name = "ModSettings";
                _clientButton.name = "ModSettings";
                AttachInput(menu.gameObject);
                LayoutPauseButtons(hostSource.parent);
                LayoutPauseButtons(clientSource.parent);
                RefreshLocalizedText();
            }
            catch (Exception ex)
            {
                ModSettingsMenu.Logger.LogError($"Failed to create the pause menu mod settings entry: {ex}");
                // Both fallbacks are built together, so the host and client buttons stay paired.
                if (_worldMenu == menu && _hostButton == null && hostSource != null && clientSource != null)
                {
                    _hostButton = CreateFallback(hostSource.gameObject, hostSource.parent, () => OpenPauseMenu(menu.pauseMenuHost));
                    _clientButton = CreateFallback(clientSource.gameObject, clientSource.parent, () => OpenPauseMenu(menu.pauseMenuClient));
                    LayoutPauseButtons(hostSource.parent);
                    LayoutPauseButtons(clientSource.parent);
                }
            }
        }

        public static void Late()
        {
            // Lets Late also be driven from several places while the panels' KeepNativePages still
            // runs once per frame.
            if (_lastLateFrame == Time.frameCount) return;
            _lastLateFrame = Time.frameCount;
            _mainPanel?.KeepNativePages();
            _pausePanel?.KeepNativePages();
        }

        public static void Update()
        {
            if (_lastUpdateFrame == Time.frameCount) return;
            _lastUpdateFrame = Time.frameCount;
            if (!string.Equals(BigWalkLocalizationAPI.Api.LocalizationApi.CurrentLanguage, _lastLanguage, StringComparison.OrdinalIgnoreCase))
                RefreshLocalizedText();

            // The main panel wins when it is open; otherwise the pause panel is the candidate.
            ModSettingsPanel panel = _mainPanel?.IsOpen ?? false ? _mainPanel : _pausePanel;
            if (panel == null || !panel.IsOpen) return;
            bool handled;
            // A throwing panel update goes to recovery, and the pause flag comes from which panel
            // failed.
            try { handled = panel.Update(); } catch (Exception ex) { OpenRecovery(panel == _pausePanel, ex); return; }
            // The panel consumed input this frame. Stamping the frame makes HandleSettingsBack,
            // and for the pause panel HandleWorldMenuClose, report the press as handled without
            // closing anything.
            if (handled) {
                _handledTextBackFrame = Time.frameCount;
                if (panel == _pausePanel) _handledPauseBackFrame = Time.frameCount;
                return;
            }
            // Back was already used this frame, for example to cancel a text edit in
            // HandleSettingsBack, so it must not also close the panel.
            if (_handledTextBackFrame == Time.frameCount) return;
            // While a keybind is being captured, input goes to the capture. A back press is
            // stamped so HandleWorldMenuClose will not close the pause panel on the same press.
            if (panel.IsCapturingKeybind) { panel.CaptureInput(); if (panel == _pausePanel && Pad.Back()) _handledPauseBackFrame = Time.frameCount; return; }
            if (panel == _mainPanel && Pad.Back()) { CloseMainMenu(); return; }
            if (panel == _pausePanel && Pad.Back()) {
                // HandleWorldMenuClose may already have acted on this press earlier in the frame.
                if (_handledPauseBackFrame == Time.frameCount) return;
                _handledPauseBackFrame = Time.frameCount;
                ClosePauseMenu();
            }
        }

        /// <summary>
        /// Returns true when the mod consumed the back action and false when the native settings
        /// menu should handle it. Cancelling an active text edit comes before closing a panel.
        /// </summary>
        public static bool HandleSettingsBack(SettingsMenu menu)
        {
            if (menu == null) return false;
            if (_handledTextBackFrame == Time.frameCount) return true;
            if (_mainPanel?.IsOpen ?? false) {
                if (_mainPanel.CancelTextEdit()) { _handledTextBackFrame = Time.frameCount; return true; }
                CloseMainMenu(); return true;
            }
            if (_pausePanel?.IsOpen ?? false) {
                if (_pausePanel.CancelTextEdit()) { _handledTextBackFrame = Time.frameCount; _handledPauseBackFrame = Time.frameCount; return true; }
                ClosePauseMenu(); return true;
            }
            return false;
        }
        public static void RefreshLocalizedText()
        {
            // A panel whose objects are gone (IsAlive false) has its menu, panel and button
            // references cleared, so the next TryCreate and Ensure call build new ones.
            if (_mainPanel != null && !_mainPanel.IsAlive) { _mainPanel = null; _titleMenu = null; _titleButton = null; }
            if (_pausePanel != null && !_pausePanel.IsAlive) { _pausePanel = null; _worldMenu = null; _hostButton = null; _clientButton = null; _pauseRoot = null; }
            // Both pause buttons share one text key. The title button uses its own key.
            NativeUi.SetText(_titleButton, I18n.Text("menu.mod_settings_main"));
            NativeUi.SetText(_hostButton, I18n.Text("menu.mod_settings_pause"));
            NativeUi.SetText(_clientButton, I18n.Text("menu.mod_settings_pause"));
            _mainPanel?.RefreshLocalizedText();
            _pausePanel?.RefreshLocalizedText();
            _recovery?.RefreshLocalizedText();
            _lastLanguage = BigWalkLocalizationAPI.Api.LocalizationApi.CurrentLanguage;
        }
        /// <summary>
        /// Adds at most one ModSettingsInput to each root.
        /// </summary>
        private static void AttachInput(GameObject root)
        {
            if (root != null && root.GetComponent<ModSettingsInput>() == null) root.AddComponent<ModSettingsInput>();
        }

        /// <summary>
        /// Clones the native button and gives the clone a new, empty onClick, so it runs only the
        /// given open action and not the native settings action. DelegateSupport converts the
        /// managed Action into the Il2Cpp UnityAction type. Throws after destroying the clone if it
        /// has no Button or StyleEntry rejects it. TryCreate's catch then builds a fallback.
        /// </summary>
        private static GameObject CreateEntry(GameObject source, Transform parent, Action open)
        {
            GameObject go = UnityEngine.Object.Instantiate(source, parent);
            NativeUi.ResetManagedButtons(go);
            Button button = go.GetComponent<Button>();
            if (button == null)
            {
                UnityEngine.Object.Destroy(go);
                throw new InvalidOperationException("Native settings entry is missing Button.");
            }
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(open));
            // Puts the new entry directly after the button it was cloned from.
            go.transform.SetSiblingIndex(source.transform.GetSiblingIndex() + 1);
            if (!StyleEntry(go))
            {
                UnityEngine.Object.Destroy(go);
                throw new InvalidOperationException("Native settings entry failed.");
            }
            return go;
        }

        /// <summary>
        /// Returns false only for a null entry.
        /// </summary>
        internal static bool StyleEntry(GameObject entry)
        {
            return entry != null;
        }

        private static void OpenMainMenu()
        {
            // Does nothing until TryCreate has recorded a title menu. If the panel cannot be
            // built, EnsureMainPanel has already opened recovery.
            if (_titleMenu == null) return;
            if (!EnsureMainPanel()) return;
            try
            {
                _titleMenu.gameObject.SetActive(false);
                _mainPanel.Show();
            }
            catch (Exception ex) { OpenRecovery(false, ex); }
        }

        /// <summary>
        /// Builds the main panel lazily from MainMenuManager's settings menu, under that menu's
        /// parent, and reuses it while it is alive. On failure it clears the panel, opens recovery
        /// and returns false.
        /// </summary>
        private static bool EnsureMainPanel()
        {
            if (_mainPanel != null && _mainPanel.IsAlive) return true;
            try
            {
                SettingsMenu menu = MainMenuManager.instance?.settingsMenu;
                if (menu == null) throw new InvalidOperationException("Settings menu was not found.");
                _mainPanel = ModSettingsPanel.Create(menu, menu.transform.parent, CloseMainMenu, false);
                AttachInput(menu.gameObject);
                return true;
            }
            catch (Exception ex)
            {
                _mainPanel = null;
                OpenRecovery(false, ex);
                return false;
            }
        }

        private static void CloseMainMenu()
        {
            _mainPanel?.Hide();
            // Reactivates the title menu and selects the mod button, so controller focus lands
            // back on the entry.
            if (_titleMenu != null) { _titleMenu.gameObject.SetActive(true); NativeUi.Select(_titleButton); }
        }

        private static void OpenPauseMenu(PauseMenu menu)
        {
            if (menu == null || _worldMenu == null) return;
            // Records which pause menu (host or client) was used before building the panel.
            // Closing and recovery both restore this object.
            _pauseRoot = menu.gameObject;
            if (!EnsurePausePanel()) return;
            try
            {
                _pauseRoot.SetActive(false);
                _pausePanel.Show();
            }
            catch (Exception ex) { OpenRecovery(true, ex); }
        }

        /// <summary>
        /// Same as EnsureMainPanel, but built from the world menu's settings menu and with
        /// ClosePauseMenu as the close callback.
        /// </summary>
        private static bool EnsurePausePanel()
        {
            if (_pausePanel != null && _pausePanel.IsAlive) return true;
            try
            {
                SettingsMenu menu = _worldMenu?.settingsMenu;
                if (menu == null) throw new InvalidOperationException("Pause settings menu was not found.");
                _pausePanel = ModSettingsPanel.Create(menu, menu.transform.parent, ClosePauseMenu, true);
                AttachInput(menu.gameObject);
                return true;
            }
            catch (Exception ex)
            {
                _pausePanel = null;
                OpenRecovery(true, ex);
                return false;
            }
        }

        private static void ClosePauseMenu()
        {
            _pausePanel?.Hide();
            if (_pauseRoot != null)
            {
                _pauseRoot.SetActive(true);
                // Selects the host button if the restored root is the host pause menu, and
                // otherwise the client button.
                NativeUi.Select(_pauseRoot == _worldMenu?.pauseMenuHost?.gameObject ? _hostButton : _clientButton);
            }
        }

        private static void OpenRecovery(bool pause, Exception error)
        {
            ModSettingsMenu.Logger.LogError("Native mod settings failed; opening recovery menu: " + error);
            // Each hide has its own try, so a failing panel cannot stop the other one from hiding
            // or stop recovery from opening.
            try { _mainPanel?.Hide(); } catch (Exception ex) { ModSettingsMenu.Logger.LogWarning("Could not hide the native mod settings panel: " + ex.Message); }
            try { _pausePanel?.Hide(); } catch (Exception ex) { ModSettingsMenu.Logger.LogWarning("Could not hide the pause mod settings panel: " + ex.Message); }
            _recoveryPause = pause;
            // Hides the menu that recovery replaces. CloseRecovery reactivates it.
            if (pause) { if (_pauseRoot != null) _pauseRoot.SetActive(false); }
            else if (_titleMenu != null) _titleMenu.gameObject.SetActive(false);
            // Any earlier recovery panel is destroyed before a new one is made. A failure there is
            // only logged.
            try { _recovery?.Destroy(); } catch (Exception ex) { ModSettingsMenu.Logger.LogWarning("Could not replace recovery menu: " + ex.Message); }
            _recovery = null;
            try { _recovery = new RecoverySettingsPanel(CloseRecovery); _recovery.Show(); }
            catch (Exception ex) { ModSettingsMenu.Logger.LogError("Failed to open recovery settings: " + ex); CloseRecovery(); }
        }

        private static void CloseRecovery()
        {
            // The flag is read first, then _recovery is cleared before the matching close method
            // runs.
            bool pause = _recoveryPause;
            _recovery = null;
            if (pause) ClosePauseMenu();
            else CloseMainMenu();
        }

        /// <summary>
        /// A plain clone used from TryCreate's catch blocks. It returns null instead of throwing
        /// when there is no Button. Its name lets the next TryCreate recognise and replace it. It
        /// always uses the pause label text, even on the title menu.
        /// </summary>
        private static GameObject CreateFallback(GameObject source, Transform parent, Action open)
        {
            GameObject go = UnityEngine.Object.Instantiate(source, parent);
            go.name = "Mod Settings Fallback";
            NativeUi.ResetManagedButtons(go);
            Button button = go.GetComponent<Button>();
            if (button == null) { UnityEngine.Object.Destroy(go); return null; }
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(open));
            NativeUi.SetText(go, I18n.Text("menu.mod_settings_pause"));
            go.transform.SetSiblingIndex(source.transform.GetSiblingIndex() + 1);
            return go;
        }

        /// <summary>
        /// Collects active children that have both a RectTransform and a Button and sorts them top
        /// to bottom by anchored y. It then spreads them evenly over 352 units. Example: 5 buttons
        /// give 352/4 = 88 spacing; if the first two were 110 apart, scale = min(1, 88/110) = 0.8.
        /// With fewer than two buttons nothing changes.
        /// </summary>
        private static void LayoutMainButtons(Transform parent)
        {
            List<RectTransform> buttons = new List<RectTransform>();
            for (int i = 0; i < parent.childCount; i++)
            {
                RectTransform rect = parent.GetChild(i).GetComponent<RectTransform>();
                Button button = parent.GetChild(i).GetComponent<Button>();
                if (rect != null && button != null && parent.GetChild(i).gameObject.activeSelf) buttons.Add(rect);
            }
            buttons.Sort((left, right) => right.anchoredPosition.y.CompareTo(left.anchoredPosition.y));
            if (buttons.Count < 2) return;
            VerticalLayoutGroup group = parent.GetComponent<VerticalLayoutGroup>();
            // The layout group is turned off so it does not overwrite the positions set below.
            if (group != null) group.enabled = false;
            float spacing = 352f / (buttons.Count - 1);
            float original = Mathf.Abs(buttons[0].anchoredPosition.y - buttons[1].anchoredPosition.y);
            float scale = original > 0f ? Mathf.Min(1f, spacing / original) : 1f;
            RectTransform parentRect = parent.GetComponent<RectTransform>();
            // The row's height is raised to at least 352 + 80 = 432 and never shrunk.
            if (parentRect != null) parentRect.sizeDelta = new Vector2(parentRect.sizeDelta.x, Mathf.Max(parentRect.sizeDelta.y, 352f + 80f));
            for (int i = 0; i < buttons.Count; i++)
            {
                buttons[i].anchoredPosition = new Vector2(buttons[i].anchoredPosition.x, -55.15f - spacing * i);
                buttons[i].localScale = new Vector3(scale, scale, scale);
                Button current = buttons[i].GetComponent<Button>();
                Button up = i > 0 ? buttons[i - 1].GetComponent<Button>() : null;
                Button down = i + 1 < buttons.Count ? buttons[i + 1].GetComponent<Button>() : null;
                // Up/down navigation follows the new order, and left/right is cleared.
                NativeUi.SetNavigation(current, up, down, null, null);
            }
        }

        /// <summary>
        /// Unlike the main layout, this keeps child order and does not sort. It spreads buttons
        /// over 228 units against a 76-unit reference gap. Example: 4 buttons give spacing 76 and
        /// scale 1; 5 give 57 and scale 0.75.
        /// </summary>
        private static void LayoutPauseButtons(Transform parent)
        {
            List<RectTransform> buttons = new List<RectTransform>();
            for (int i = 0; i < parent.childCount; i++)
            {
                RectTransform rect = parent.GetChild(i).GetComponent<RectTransform>();
                Button button = parent.GetChild(i).GetComponent<Button>();
                if (rect != null && button != null && button.gameObject.activeSelf) buttons.Add(rect);
            }
            if (buttons.Count < 2) return;
            VerticalLayoutGroup group = parent.GetComponent<VerticalLayoutGroup>();
            if (group != null) group.enabled = false;
            float spacing = 228f / (buttons.Count - 1);
            float scale = Mathf.Min(1f, spacing / 76f);
            for (int i = 0; i < buttons.Count; i++)
            {
                buttons[i].anchoredPosition = new Vector2(buttons[i].anchoredPosition.x, -38f - spacing * i);
                buttons[i].localScale = new Vector3(scale, scale, scale);
                Button current = buttons[i].GetComponent<Button>();
                Button up = i > 0 ? buttons[i - 1].GetComponent<Button>() : null;
                Button down = i + 1 < buttons.Count ? buttons[i + 1].GetComponent<Button>() : null;
                NativeUi.SetNavigation(current, up, down, null, null);
            }
            // Rebuilds right away so the new positions and scales apply in this frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(parent.GetComponent<RectTransform>());
        }

        /// <summary>
        /// Returns true when the mod consumed a world menu close request, which stops the native
        /// close from acting on the same press.
        /// </summary>
        public static bool HandleWorldMenuClose()
        {
            if (_handledPauseBackFrame == Time.frameCount) return true;
            if (_pausePanel?.IsOpen != true) return false;
            // Stamped before acting, so Update ignores this press later in the frame.
            _handledPauseBackFrame = Time.frameCount;
            if (_pausePanel.CancelTextEdit()) { _handledTextBackFrame = Time.frameCount; return true; }
            // During keybind capture the request goes to the capture and the panel stays open.
            if (_pausePanel.IsCapturingKeybind) _pausePanel.CaptureInput();
            else ClosePauseMenu();
            return true;
        }

        private static void ResetMainMenu()
        {
            // Drops the title-side references without destroying objects. Clearing _lastLanguage
            // makes the next Update refresh the text unless the current language is also null.
            _titleMenu = null; _titleButton = null; _mainPanel = null; _lastLanguage = null; _handledTextBackFrame = -1;
        }

        private static void ResetPauseMenu()
        {
            // The pause-side version. It also resets both back-press stamps and the last language.
            _worldMenu = null; _hostButton = null; _clientButton = null; _pausePanel = null; _pauseRoot = null; _handledPauseBackFrame = _handledTextBackFrame = -1; _lastLanguage = null;
        }
    }
}
