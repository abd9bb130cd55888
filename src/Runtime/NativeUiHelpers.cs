/*
 * Helpers for driving reused game UI objects: they write label text while keeping any
 * LocalizedText in step, set the current and default selection, switch off the game's own row and
 * menu behaviours, wire explicit navigation, and list children. Pad reads UI actions for Rewired
 * player 0 and caches each resolved action id in a static field shared across calls. RecoveryLoop
 * forwards every LateUpdate to its panel's Run.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModSettingsMenu.Runtime;
internal static class NativeUi
{
    public static TMP_Text SetText(GameObject root, string text)
    {
        if (root == null) return null;
        // The search includes inactive children, so a hidden label is still found; the first
        // TMP_Text in hierarchy order wins.
        var label = root.GetComponentInChildren<TMP_Text>(true);
        if (label != null)
        {
            var localized = label.GetComponent<LocalizedText>();
            // With a LocalizedText present, Change gets the same value before the label text is
            // set directly; a null text becomes an empty string in both branches.
            if (localized != null)
            {
                var value = text ?? string.Empty;
                localized.Change(value);
                label.text = value;
            }
            else
            {
                label.text = text ?? string.Empty;
            }
        }

        return label;
    }

    public static TMP_Text SetRowTitle(GameObject row, string text)
    {
        // Prefers a direct child named "Title" that has a TMP_Text; otherwise falls back to the
        // first TMP_Text anywhere below the row, inactive ones included.
        var label = row?.transform.Find("Title")?.GetComponent<TMP_Text>()
            ?? row?.GetComponentInChildren<TMP_Text>(true);
        if (label != null)
        {
            var localized = label.GetComponent<LocalizedText>();
            if (localized != null)
            {
                var value = text ?? string.Empty;
                localized.Change(value);
                label.text = value;
            }
            else
            {
                label.text = text ?? string.Empty;
            }
        }

        return label;
    }

    public static void SetText(TMP_Text label, string text)
    {
        if (label != null)
        {
            var localized = label.GetComponent<LocalizedText>();
            if (localized != null)
            {
                var value = text ?? string.Empty;
                localized.Change(value);
                label.text = value;
                return;
            }

            label.text = text ?? string.Empty;
        }
    }

    public static void Select(GameObject target)
    {
        // Does nothing when the scene has no EventSystem.
        if (target != null && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(target);
    }

    public static void SetDefault(GameObject root, GameObject target)
    {
        if (root == null) return;
        // Every ManagedButton below root, inactive ones included, is rewritten, so at most the one
        // whose object is target ends up true and a null target clears them all.
        foreach (var button in root.GetComponentsInChildren<ManagedButton>(true))
            button.isDefaultSelection = target != null && button.gameObject == target;
    }

    public static Transform Require(Transform root, string path)
    {
        // A null root also yields null here and therefore throws, so callers get an exception
        // rather than a null Transform.
        var transform = root?.Find(path);
        if (transform == null) throw new InvalidOperationException("Resource path not found: " + path);
        return transform;
    }

    public static void Disable<T>(GameObject root) where T : Behaviour
    {
        if (root == null) return;
        var behaviour = root.GetComponent<T>();
        // Casting to object makes this a plain reference check instead of Unity's overloaded null
        // comparison.
        if ((object)behaviour != null) behaviour.enabled = false;
    }

    public static void DisableAll<T>(GameObject root) where T : Behaviour
    {
        if (root == null) return;
        foreach (var behaviour in root.GetComponentsInChildren<T>(true)) behaviour.enabled = false;
    }

    public static void DisableNativeScripts(GameObject root)
    {
        // Disables these behaviour types throughout the hierarchy, then strips left and right
        // listeners from ManagedButtons.
        DisableAll<SettingsRow>(root);
        DisableAll<SettingsMenu>(root);
        DisableAll<BackNavigationHelper>(root);
        DisableAll<MenuScreenBack>(root);
        DisableAll<SettingItemIdentifier>(root);
        DisableAll<SliderSounds>(root);
        DisableAll<NmouseSliderHandler>(root);
        DisableAll<RebindRow>(root);
        ResetManagedButtons(root);
    }

    public static void ResetManagedButtons(GameObject root)
    {
        if (root == null) return;
        foreach (var button in root.GetComponentsInChildren<ManagedButton>(true))
        {
            // A fresh UnityEvent carries no listeners, so every handler that was attached before
            // is dropped.
            button.onLeft = new UnityEngine.Events.UnityEvent();
            button.onRight = new UnityEngine.Events.UnityEvent();
        }
    }

    public static void SetNavigation(Selectable selectable, Selectable up, Selectable down, Selectable left, Selectable right)
    {
        // Neighbours that are null or whose object cannot be reached become null, so navigation
        // never points at them.
        if (!IsAlive(selectable)) return;
        up = IsAlive(up) ? up : null;
        down = IsAlive(down) ? down : null;
        left = IsAlive(left) ? left : null;
        right = IsAlive(right) ? right : null;

        // navigation is a struct copy; changes only take effect when it is assigned back below.
        var navigation = selectable.navigation;
        navigation.mode = Navigation.Mode.Explicit;
        navigation.selectOnUp = up;
        navigation.selectOnDown = down;
        navigation.selectOnLeft = left;
        navigation.selectOnRight = right;
        selectable.navigation = navigation;

        var managed = selectable.GetComponent<ManagedButton>();
        if (managed != null)
            managed.SetNavagitationTargets(GetGameObject(up), GetGameObject(down), GetGameObject(left), GetGameObject(right));
    }

    static bool IsAlive(Selectable selectable)
    {
        return TryGetGameObject(selectable, out _);
    }

    static GameObject GetGameObject(Selectable selectable)
    {
        GameObject gameObject;
        return TryGetGameObject(selectable, out gameObject) ? gameObject : null;
    }

    static bool TryGetGameObject(Selectable selectable, out GameObject gameObject)
    {
        gameObject = null;
        // Unity's overloaded equality also treats destroyed objects as null; the catch turns any
        // failure to read gameObject into false.
        if (selectable == null) return false;
        try
        {
            gameObject = selectable.gameObject;
            return gameObject != null;
        }
        catch
        {
            return false;
        }
    }

    public static List<GameObject> Children(Transform root)
    {
        var list = new List<GameObject>();
        if (root == null) return list;
        // Only direct children, in sibling order.
        for (var i = 0; i < root.childCount; i++) list.Add(root.GetChild(i).gameObject);
        return list;
    }
}
internal static class Pad
{
    /// <summary>
    /// int.MinValue means not yet resolved and is retried on each call; -1 is stored when lookup
    /// threw and stops further tries.
    /// </summary>
    static int _horizontal = int.MinValue, _cancel = int.MinValue, _scroll = int.MinValue;

    /// <summary>
    /// Left and Right share one cached id and read the negative and positive sides of the same
    /// action.
    /// </summary>
    public static bool Left() => Negative("UIHorizontal", ref _horizontal);
    public static bool Right() => Down("UIHorizontal", ref _horizontal);
    /// <summary>
    /// Escape on the keyboard counts as Back even without Rewired.
    /// </summary>
    public static bool Back() => UnityEngine.Input.GetKeyDown(KeyCode.Escape)
        || Down("UICancel", ref _cancel);
    public static float Scroll() => Axis("UIScroll", ref _scroll);

    static bool Down(string name, ref int id) => Button(name, ref id, false);
    static bool Negative(string name, ref int id) => Button(name, ref id, true);

    static bool Button(string name, ref int id, bool negative)
    {
        var player = Current();
        id = Resolve(name, id);
        // Any negative id, unresolved or failed, reads as no input.
        if (player == null || id < 0) return false;
        return negative ? player.GetNegativeButtonDown(id) : player.GetButtonDown(id);
    }

    static float Axis(string name, ref int id)
    {
        var player = Current();
        id = Resolve(name, id);
        // Returns 0 when Rewired or the action is unavailable.
        return player == null || id < 0 ? 0 : player.GetAxis(id);
    }

    static int Resolve(string name, int cached)
    {
        if (cached != int.MinValue) return cached;
        // While Rewired is not ready this returns int.MinValue, so the caller keeps retrying.
        try { return Rewired.ReInput.isReady ? Rewired.ReInput.mapping.GetActionId(name) : int.MinValue; }
        catch { return -1; }
    }

    static Rewired.Player Current()
    {
        try { return Rewired.ReInput.isReady ? Rewired.ReInput.players.GetPlayer(0) : null; }
        catch { return null; }
    }
}
/// <summary>
/// Drives the panel once per frame after all Update calls have run.
/// </summary>
internal sealed class RecoveryLoop : MonoBehaviour
{
    public RecoverySettingsPanel Panel;

    public RecoveryLoop(IntPtr pointer) : base(pointer) { }

    void LateUpdate()
    {
        // Does nothing until Panel is assigned.
        Panel?.Run();
    }
}
