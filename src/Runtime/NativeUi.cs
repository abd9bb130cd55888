/*
 * Small null-tolerant helpers for reusing the game's native UI objects. They find row labels by
 * child path and fall back to other names, switch off localization components so text set by code
 * stays as set, stretch a RectTransform over its parent, and hide a container's children. Most
 * take possibly null Unity objects and return early or return null.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ModSettingsMenu.Runtime;

internal static class NativeUi
{
    public static void DisableLocalization(GameObject root)
    {
        if (root == null) return;

        // Matches by type-name prefix, including components on inactive children, so any
        // localization component under the root is disabled.
        foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour != null && behaviour.GetType().Name.StartsWith("Localize", StringComparison.Ordinal))
                behaviour.enabled = false;
        }
    }

    public static void SetText(GameObject root, string text)
    {
        if (root == null) return;
        // Every label under the root gets the same text, inactive ones included.
        foreach (var label in root.GetComponentsInChildren<TMP_Text>(true))
            label.text = text;
    }

    public static TMP_Text SetRowTitle(GameObject row, string text)
    {
        // Tries tmpTitle, then Title, then the first text component anywhere under the row; the
        // result can still be null, and the text is set only when a label is found.
        var title = FindText(row, "tmpTitle") ??
                    FindText(row, "Title") ??
                    row.GetComponentInChildren<TMP_Text>(true);

        if (title != null) title.text = text;
        return title;
    }

    public static TMP_Text FindValueText(GameObject row)
    {
        // The nested path is tried first, then a direct child named tmpValue; null when neither
        // exists.
        return FindText(row, "ValueBackground/tmpValue") ?? FindText(row, "tmpValue");
    }

    public static Transform FindValueBackground(GameObject row)
    {
        return row == null ? null : row.transform.Find("ValueBackground");
    }

    public static void SelectObject(GameObject target)
    {
        if (target != null && EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(target);
    }

    /// <summary>
    /// Zero offsets with full anchors make the rect fill its parent exactly; the scale is reset as
    /// well.
    /// </summary>
    public static void Stretch(RectTransform rect)
    {
        if (rect == null) return;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        rect.localScale = Vector3.one;
    }

    public static void ClearLayout(Transform content)
    {
        if (content == null) return;

        // Children are only deactivated, not destroyed, so childCount is unchanged afterwards.
        for (var i = 0; i < content.childCount; i++)
            content.GetChild(i).gameObject.SetActive(false);
    }

    private static TMP_Text FindText(GameObject root, string path)
    {
        // Uses Unity's null checks, so a missing root or path yields null instead of throwing.
        var transform = root == null ? null : root.transform.Find(path);
        return transform == null ? null : transform.GetComponent<TMP_Text>();
    }

}
