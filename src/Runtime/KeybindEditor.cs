/*
 * Edits the key binding of one config entry at a time by reading Unity input each frame. Begin
 * opens a session for an entry and its button, CaptureInput must then run every frame, and Finish
 * or Cancel close it and write the stored binding back into the label. KeyCode entries are handed
 * to a KeybindCapture, while other entries are stored as a KeyboardShortcut of one key plus held
 * modifiers, or of a lone modifier once it is released. Frame counters keep the input that opened
 * or closed a session from leaking into the next one, and _changed gets true on Begin and false on
 * idle frames after input is released.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ModSettingsMenu.Configuration;
using ModSettingsMenu.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ModSettingsMenu.Runtime
{
    internal sealed class KeybindEditor
    {
        /// <summary>
        /// Distinct drops repeated numeric values, so one scan of this array reports each key at
        /// most once.
        /// </summary>
        private static readonly KeyCode[] Keys = System.Enum.GetValues(typeof(KeyCode))
            .Cast<KeyCode>()
            .Distinct()
            .ToArray();

        private readonly System.Action<bool> _changed;
        private readonly KeybindCapture _capture = new KeybindCapture();
        /// <summary>
        /// Keys already down when Begin ran; capture waits until every one of them is released, so
        /// the key or button that opened the editor is not recorded.
        /// </summary>
        private readonly List<KeyCode> _held = new List<KeyCode>();
        private ConfigEntryBase _entry;
        private TMP_Text _text;
        private KeyCode _modifier;
        private bool _ready;
        private int _startFrame;
        /// <summary>
        /// At -1, Begin is allowed from frame 1 onward before any session has ended.
        /// </summary>
        private int _finishFrame = -1;

        public KeybindEditor(System.Action<bool> changed)
        {
            _changed = changed;
        }

        public bool IsActive
        {
            get { return _entry != null; }
        }

        /// <summary>
        /// On every idle frame after the finish frame with no mouse button held, _changed(false) is
        /// sent again, not only once, so the click that ended editing is released before it is
        /// reported.
        /// </summary>
        public void Update()
        {
            if (!IsActive && Time.frameCount > _finishFrame &&
                !Input.GetMouseButton(0) && !Input.GetMouseButton(1) && !Input.GetMouseButton(2))
            {
                _changed(false);
            }
        }

        public void Begin(ConfigEntryBase entry, Button button, TMP_Text text)
        {
            // Refuses to start during a session or within one frame of the last Finish: finishing
            // on frame 100 blocks Begin on frames 100 and 101, and frame 102 is allowed.
            if (IsActive || Time.frameCount <= _finishFrame + 1)
            {
                return;
            }

            _entry = entry;
            _text = text;
            _modifier = KeyCode.None;
            _ready = false;
            _startFrame = Time.frameCount;
            _held.Clear();
            _held.AddRange(Keys.Where(key => key != KeyCode.None && Input.GetKey(key)));

            // KeyCode entries are delegated wholly to _capture; other entries show the prompt and
            // keep their button selected.
            if (entry.SettingType == typeof(KeyCode))
            {
                _capture.Begin(entry, button, text);
            }
            else
            {
                text.text = I18n.Text("menu.press_a_key");
                NativeUi.SelectObject(button.gameObject);
            }

            _changed(true);
        }

        public void CaptureInput()
        {
            // Skips the frame Begin ran on, so the press that opened editing is not read as the
            // new binding.
            if (!IsActive || Time.frameCount <= _startFrame)
            {
                return;
            }

            // Escape cancels before the held-key wait below, so Escape itself cannot become a
            // binding here.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Cancel();
                return;
            }

            // Drops released keys from the snapshot; capture only proceeds once it is empty.
            if (!_ready)
            {
                _held.RemoveAll(key => !Input.GetKey(key));
                _ready = _held.Count == 0;
                if (!_ready)
                {
                    return;
                }
            }

            if (_entry.SettingType == typeof(KeyCode))
            {
                _capture.CaptureInput();
                // The capture object ends itself; once it is no longer active, Finish copies its
                // result into the label.
                if (!_capture.IsActive)
                {
                    Finish();
                }

                return;
            }

            // The first non-modifier key pressed this frame becomes the main key; a modifier press
            // only updates _modifier and the scan continues.
            foreach (KeyCode key in Keys)
            {
                if (key == KeyCode.None || !Input.GetKeyDown(key))
                {
                    continue;
                }

                if (IsModifier(key))
                {
                    _modifier = key;
                    continue;
                }

                // Modifiers still held at that moment, in KeyCode order: holding LeftShift and
                // pressing F stores KeyboardShortcut(F, LeftShift).
                KeyCode[] modifiers = Keys.Where(value => IsModifier(value) && Input.GetKey(value)).ToArray();
                ConfigValues.TrySetValue(_entry, new KeyboardShortcut(key, modifiers));
                Finish();
                return;
            }

            // A modifier pressed and released with no other modifier still held binds the modifier
            // alone, e.g. tapping LeftAlt stores KeyboardShortcut(LeftAlt).
            if (_modifier != KeyCode.None && Input.GetKeyUp(_modifier) &&
                !Keys.Any(key => IsModifier(key) && Input.GetKey(key)))
            {
                ConfigValues.TrySetValue(_entry, new KeyboardShortcut(_modifier));
                Finish();
            }
        }

        public void Cancel()
        {
            if (IsActive)
            {
                // Cancel stops the capture too and leaves the entry's value untouched, which
                // Finish then writes back into the label.
                _capture.Cancel();
                Finish();
            }
        }

        private void Finish()
        {
            if (_text != null)
            {
                // Reads the entry's stored value, so after a cancel the label returns to the
                // previous binding.
                _text.text = KeybindCapture.FormatKeyCode(_entry.BoxedValue);
            }

            _entry = null;
            _text = null;
            _held.Clear();
            // The recorded frame is what Update and Begin compare against to hold off until later
            // frames.
            _finishFrame = Time.frameCount;
        }

        /// <summary>
        /// Control, Alt, Shift, Command and Windows keys on either side, plus AltGr.
        /// </summary>
        private static bool IsModifier(KeyCode key)
        {
            return key == KeyCode.LeftControl || key == KeyCode.RightControl ||
                   key == KeyCode.LeftAlt || key == KeyCode.RightAlt ||
                   key == KeyCode.LeftShift || key == KeyCode.RightShift ||
                   key == KeyCode.LeftCommand || key == KeyCode.RightCommand ||
                   key == KeyCode.LeftWindows || key == KeyCode.RightWindows ||
                   key == KeyCode.AltGr;
        }
    }
}
