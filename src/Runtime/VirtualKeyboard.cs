/*
 * Shows an on-screen keyboard for gamepad text entry, built once under the window's root canvas
 * and reused. The constructor creates five rows and 46 key buttons from a template; Show maps a
 * numeric or full layout onto those keys, stores the callbacks and starts a slide-in, and Update
 * must run every frame to keep the panel sorted above the window and animate it in or out.
 * CaptureInput turns game navigation keys into cursor moves and key presses, and Press edits the
 * working text or calls the submit or cancel callback. Hide drops the callbacks and slides out,
 * after which Finish deactivates the panel and calls the closed callback.
 */
using System;
using System.Collections.Generic;
using LazyBearTechnology;
using ModSettingsMenu.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ModSettingsMenu.Runtime
{
    internal sealed class VirtualKeyboard
    {
        private readonly GameObject _root;
        private readonly TMP_Text _value;
        private readonly RectTransform _rect;
        private readonly CanvasGroup _fade;
        private readonly Image _keyBack;
        private readonly Canvas _canvas;
        private readonly Canvas _window;
        /// <summary>
        /// Nested canvases of the window, gathered once at construction including inactive ones,
        /// used to find the highest sorting order to draw above.
        /// </summary>
        private readonly Canvas[] _windowCanvases;
        /// <summary>
        /// Holds all 46 buttons; a button's index is its slot in _values for the current layout.
        /// </summary>
        private readonly List<LazyButton> _keys = new List<LazyButton>();
        private readonly List<string> _values = new List<string>();
        private readonly List<Transform> _rows = new List<Transform>();
        private string _text;
        private Action<string> _submit;
        private Action _cancel;
        /// <summary>
        /// Highlighted key, kept between 0 and _values.Count - 1 by Move.
        /// </summary>
        private int _index;
        private int _columns;
        private bool _upper;
        private Action _closed;
        /// <summary>
        /// Runs from 0 when hidden to 1 when fully shown and drives both position and alpha.
        /// </summary>
        private float _progress;
        private bool _closing;

        public VirtualKeyboard(Canvas window, LazyButton template, TMP_Text font, Image keyBack)
        {
            _window = window;
            Transform parent = window.rootCanvas.transform;
            _keyBack = keyBack;
            // Its own Canvas, with override sorting, lets the panel draw above the window whatever
            // its place in the hierarchy; the GraphicRaycaster takes pointer clicks, and the
            // CanvasGroup fades it and blocks input.
            _root = new GameObject("Virtual Keyboard", typeof(RectTransform), typeof(Canvas),
                typeof(GraphicRaycaster), typeof(Image), typeof(CanvasGroup));
            _windowCanvases = window.GetComponentsInChildren<Canvas>(true);
            _root.transform.SetParent(parent, false);
            _root.layer = parent.gameObject.layer;
            _canvas = _root.GetComponent<Canvas>();
            _canvas.overrideSorting = true;
            _rect = (RectTransform)_root.transform;
            // Anchored along the full bottom edge with a bottom-centre pivot, so the height from
            // sizeDelta grows upward and a negative y moves the panel below the parent's bottom
            // edge.
            _rect.anchorMin = Vector2.zero;
            _rect.anchorMax = new Vector2(1f, 0f);
            _rect.pivot = new Vector2(0.5f, 0f);
            _fade = _root.GetComponent<CanvasGroup>();
            _root.GetComponent<Image>().color = new Color(0.08f, 0.09f, 0.12f, 0.98f);
            VerticalLayoutGroup layout = _root.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(18, 18, 8, 8);
            layout.spacing = 3;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            // Top line showing the text being typed: no rich text, one line, ellipsis when too
            // long.
            _value = NativeUi.Label(font, _root.transform, "Value", string.Empty);
            NativeUi.Align(_value, TextAlignmentOptions.MidlineLeft);
            _value.richText = false;
            _value.textWrappingMode = TextWrappingModes.NoWrap;
            _value.overflowMode = TextOverflowModes.Ellipsis;
            _value.gameObject.AddComponent<LayoutElement>().preferredHeight = 24f;
            CreateRows(template);
            _root.SetActive(false);
        }

        public bool IsShown
        {
            // Stays true during the slide-out until Finish deactivates the root.
            get { return _root.activeSelf; }
        }

        public string Text
        {
            get { return _text ?? string.Empty; }
        }

        public void SetClosed(Action closed)
        {
            _closed = closed;
        }

        public void Show(string text, bool numeric, Action<string> submit, Action cancel)
        {
            _text = text ?? string.Empty;
            _submit = submit;
            _cancel = cancel;
            _values.Clear();
            // The numeric layout has 18 keys in four columns, the text layout 46 keys in ten.
            _values.AddRange(numeric
                ? new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3", "0", ".", "-", "e", "+", "Delete", "Clear", "OK", "Cancel" }
                : new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "q", "w", "e", "r", "t", "y", "u", "i", "o", "p", "a", "s", "d", "f", "g", "h", "j", "k", "l", "-", "z", "x", "c", "v", "b", "n", "m", ".", "_", "/", "Shift", "Space", "Delete", "Clear", "OK", "Cancel" });
            _columns = numeric ? 4 : 10;
            _upper = false;
            _index = 0;
            // Unused buttons are hidden, and each used one moves to row index / columns: numeric
            // key 5 goes to row 1, key 17 to row 4.
            for (int index = 0; index < _keys.Count; index++)
            {
                bool used = index < _values.Count;
                _keys[index].gameObject.SetActive(used);
                if (used)
                {
                    _keys[index].transform.SetParent(_rows[index / _columns], false);
                    // Reparenting and then moving to last sibling keeps keys in index order within
                    // each row.
                    _keys[index].transform.SetAsLastSibling();
                }
            }

            for (int row = 0; row < _rows.Count; row++)
            {
                // A row is shown only if its first slot is used: numeric keys use rows 0 to 4,
                // since row 4 starts at 16 of 18, and text keys use all five rows.
                _rows[row].gameObject.SetActive(row * _columns < _values.Count);
            }

            _root.SetActive(true);
            _root.transform.SetAsLastSibling();
            _closing = false;
            _progress = 0f;
            _fade.interactable = true;
            _fade.blocksRaycasts = true;
            // Runs Update at once so size, sorting and the starting position are set before the
            // first drawn frame; with progress 0 the panel begins a full height below the edge.
            Update();
            RefreshKeys();
            UpdateValue();
        }

        public void Hide() { Hide(false); }

        /// <summary>
        /// Callbacks are cleared first so no press during the slide-out can submit or cancel;
        /// immediate skips the animation and finishes now.
        /// </summary>
        public void Hide(bool immediate)
        {
            if (!IsShown) return;
            _submit = null; _cancel = null; _closing = true;
            _fade.interactable = false;
            if (immediate) Finish();
        }

        public void Destroy()
        {
            UnityEngine.Object.Destroy(_root);
        }

        public void Update()
        {
            if (!IsShown)
            {
                return;
            }

            float parentHeight = ((RectTransform)_root.transform.parent).rect.height;
            // Takes the highest sorting order among the window and its override-sorting canvases
            // on the same sorting layer, then places the panel one above it.
            int windowSortingOrder = _window.sortingOrder;
            foreach (Canvas canvas in _windowCanvases)
            {
                if (canvas != null && canvas.overrideSorting &&
                    canvas.sortingLayerID == _window.sortingLayerID)
                {
                    windowSortingOrder = Mathf.Max(windowSortingOrder, canvas.sortingOrder);
                }
            }

            _canvas.sortingLayerID = _window.sortingLayerID;
            _canvas.sortingOrder = windowSortingOrder + 1;
            // Height is capped at 228 or 42% of the parent, e.g. a 400-high parent gives 168.
            float height = Mathf.Min(228f, parentHeight * 0.42f);
            _rect.sizeDelta = new Vector2(0f, height);
            // Steps of unscaledDeltaTime / 0.18 make a full open or close take about 0.18 seconds
            // of real time regardless of timeScale; at 60 fps each frame moves about 0.093.
            _progress = Mathf.MoveTowards(_progress, _closing ? 0f : 1f, Time.unscaledDeltaTime / 0.18f);
            // Cubic ease-out: progress 0.5 gives eased 0.875.
            float eased = 1f - Mathf.Pow(1f - _progress, 3f);
            _rect.anchoredPosition = new Vector2(0f, -height * (1f - eased));
            _fade.alpha = eased;
            // Finish runs only after the panel has fully slid out.
            if (_closing && _progress <= 0f)
            {
                Finish();
            }
        }

        private void Finish()
        {
            // The closed callback runs after deactivation, so IsShown is already false inside it.
            _root.SetActive(false); _closed?.Invoke();
        }

        public void CaptureInput()
        {
            if (!IsShown || _closing)
            {
                return;
            }

            // Take consumes the key so other handlers using LazyInput do not also act on it this
            // frame; Back cancels and skips movement.
            if (Take(GameKey.Back)) { _cancel?.Invoke(); return; }
            // At most one of these actions runs per frame, checked in this order; Up and Down move
            // by a whole row, and Select invokes the highlighted key's Button click, the same path
            // as a pointer click.
            if (Take(GameKey.Left)) Move(-1);
            else if (Take(GameKey.Right)) Move(1);
            else if (Take(GameKey.Up)) Move(-_columns);
            else if (Take(GameKey.Down)) Move(_columns);
            else if (Take(GameKey.DpadLeft)) Move(-1);
            else if (Take(GameKey.DpadRight)) Move(1);
            else if (Take(GameKey.DpadUp)) Move(-_columns);
            else if (Take(GameKey.DpadDown)) Move(_columns);
            else if (Take(GameKey.Select)) _keys[_index].GetComponent<Button>().onClick.Invoke();
            // Escape is checked apart from the gamepad chain, so it cancels even on a frame where
            // a gamepad action also ran.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                _cancel?.Invoke();
            }
        }

        private void CreateRows(LazyButton template)
        {
            // Five rows fit the largest layout: 46 keys at ten per row.
            for (int row = 0; row < 5; row++)
            {
                GameObject go = new GameObject("Row " + row, typeof(RectTransform));
                go.transform.SetParent(_root.transform, false);
                HorizontalLayoutGroup layout = go.AddComponent<HorizontalLayoutGroup>();
                layout.spacing = 4; layout.childForceExpandWidth = true; layout.childForceExpandHeight = true;
                LayoutElement rowSize = go.AddComponent<LayoutElement>();
                rowSize.minHeight = 20f;
                rowSize.flexibleHeight = 1f;
                _rows.Add(go.transform);
            }

            // One button per key of the full layout, first placed in row index / 10 and moved
            // again by Show.
            for (int index = 0; index < 46; index++)
            {
                // A copy of the loop variable is captured, so each button presses its own slot.
                int keyIndex = index;
                LazyButton key = NativeUi.CloneButton(template, _rows[index / 10], "Key " + index);
                TMP_Text label = NativeUi.FitButton(key);
                label.text = string.Empty;
                label.fontSize = Mathf.Min(label.fontSize, 12f);
                label.enableAutoSizing = true;
                label.fontSizeMin = 8f;
                label.fontSizeMax = 14f;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                LayoutElement layout = key.GetComponent<LayoutElement>() ?? key.gameObject.AddComponent<LayoutElement>();
                layout.minWidth = 0f;
                // Zero minimum and preferred width with flexible width 1 make keys in a row share
                // its width equally.
                layout.preferredWidth = 0f;
                layout.flexibleWidth = 1f;
                layout.minHeight = 20f;
                layout.preferredHeight = 0f;
                layout.flexibleHeight = 1f;
                // The game's own gamepad navigation is turned off on keys; movement comes from
                // Move instead.
                key.GetComponent<GamepadNavigationItem>().Active = false;
                NativeUi.Bind(key, () => Press(keyIndex));
                _keys.Add(key);
                key.gameObject.SetActive(true);
            }
        }

        private void Press(int index)
        {
            // Shift toggles case for later letters and relabels keys, staying on until pressed
            // again or reset by Show; ToUpperInvariant leaves digits and symbols as they are.
            string value = _values[index];
            if (value == "OK") _submit?.Invoke(_text);
            else if (value == "Cancel") _cancel?.Invoke();
            else if (value == "Delete")
            {
                if (_text.Length > 0)
                {
                    // When the last char is a low surrogate, two UTF-16 units are removed so a
                    // surrogate-pair character goes whole, e.g. "a" plus an emoji, three units,
                    // becomes "a".
                    int removeCount = char.IsLowSurrogate(_text[_text.Length - 1]) &&
                                      _text.Length > 1
                        ? 2
                        : 1;
                    _text = _text.Substring(0, _text.Length - removeCount);
                }
            }
            else if (value == "Clear") _text = string.Empty;
            else if (value == "Space") _text += " ";
            else if (value == "Shift") { _upper = !_upper; RefreshKeys(); }
            else _text += _upper ? value.ToUpperInvariant() : value;
            UpdateValue();
        }

        private void Move(int amount)
        {
            // Clamped, not wrapped: in the text layout, Down from key 40 gives 50, clamped to 45.
            _index = Mathf.Clamp(_index + amount, 0, _values.Count - 1); RefreshKeys();
        }

        private void RefreshKeys()
        {
            for (int index = 0; index < _keys.Count; index++)
            {
                TMP_Text text = _keys[index].GetComponentInChildren<TMP_Text>(true);
                if (index < _values.Count)
                {
                    string value = _values[index];
                    // Single-character values are shown directly, uppercased under Shift; named
                    // keys are looked up as localization keys, e.g. "Delete" as "keyboard.delete".
                    text.text = value.Length == 1 ? (_upper ? value.ToUpperInvariant() : value) : I18n.Text("keyboard." + value.ToLowerInvariant());
                    _keys[index].SetKeepPressed(index == _index);
                    // Relies on each cloned button having a Content/Back child; the highlighted
                    // key gets a fixed colour, and the others take the sprite and colour of
                    // _keyBack.
                    Image back = _keys[index].transform.Find("Content/Back").GetComponent<Image>();
                    if (index == _index) back.color = new Color(0.65f, 0.16f, 0.12f, 1f);
                    else { back.sprite = _keyBack.sprite; back.color = _keyBack.color; }
                }
            }
        }

        private void UpdateValue() { _value.text = _text ?? string.Empty; }

        /// <summary>
        /// True only on the frame the key went down, and that press is cleared so no later check
        /// sees it.
        /// </summary>
        private static bool Take(GameKey key)
        {
            if (!LazyInput.GetKeyDown(key)) return false;
            LazyInput.ClearKeyDown(key);
            return true;
        }
    }
}
