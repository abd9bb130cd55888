/*
 * Hooks the game's menus with Harmony to add the mod settings buttons, close the menu with the
 * game's settings screen, and give it first claim on Escape. Each frame of the settings screen
 * also hands input to the controller. The remaining patches help slider and scrollbar dragging:
 * child images are made raycast targets, a failed drag-position lookup falls back to the raw
 * pointer position, and a zero drag delta is nudged to a tiny nonzero one. The drag patches apply
 * only if their target methods are found.
 */
using ModSettingsMenu.Runtime;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace ModSettingsMenu.Patches;

[HarmonyPatch(typeof(Mainframe), "Start")]
internal static class MainframeStartPatch
{
    [HarmonyPrefix]
    private static void Prefix(Mainframe __instance)
    {
        // The same title-button entry point is reached from two places: here with the game's
        // UIMenu, and from UIMenu.Awake with its settings button.
        ModSettingsMenuController.AddTitleButton(__instance.UIMenu);
    }
}

[HarmonyPatch(typeof(UIMenu), "Awake")]
internal static class UIMenuPatch
{
    [HarmonyPostfix]
    private static void Postfix(Button ___btnOpenSettings)
    {
        ModSettingsMenuController.AddTitleButton(___btnOpenSettings);
    }
}

[HarmonyPatch(typeof(UIGameMenu), "Awake")]
internal static class UIGameMenuPatch
{
    [HarmonyPostfix]
    private static void Postfix(Button ___btnSettings)
    {
        ModSettingsMenuController.AddPauseButton(___btnSettings);
    }
}

[HarmonyPatch(typeof(UISettings), "Close")]
internal static class UISettingsClosePatch
{
    [HarmonyPostfix]
    private static void Postfix(UISettings __instance)
    {
        ModSettingsMenuController.Close(__instance);
    }
}

[HarmonyPatch(typeof(Global), "ButtonEscape")]
internal static class GlobalButtonEscapePatch
{
    [HarmonyPrefix]
    private static bool Prefix()
    {
        // Harmony skips the game's own Escape handling whenever this returns false, that is,
        // whenever the controller reports that it has consumed the key.
        return !ModSettingsMenuController.HandleEscape();
    }
}

[HarmonyPatch]
internal static class SliderDrag
{
    /// <summary>
    /// Only direct children are changed; deeper descendants keep their raycast setting.
    /// </summary>
    private static void Hit(Slider? slider) // 命中检测
    {
        if (slider == null) return; // 没有滑块就退出
        var sliderTransform = slider.transform; // 滑块本体
        for (var i = 0; i < sliderTransform.childCount; i++) // 搜索滑块的子节点
        {
            var image = sliderTransform.GetChild(i).GetComponent<Image>();
            if (image != null && !image.raycastTarget)
                image.raycastTarget = true; // 开启滑块子控件的点击检测
        }
    }

    [HarmonyPatch(typeof(Slider), "OnEnable")]
    [HarmonyPostfix]
    private static void Enable(Slider __instance)
    {
        Hit(__instance);
    }

    [HarmonyPatch(typeof(UISettings), "Open")] // 拖拽设置
    [HarmonyPostfix]
    private static void Open(UISettings __instance)
    {
        // Passing true includes sliders on inactive objects, so every slider under the settings
        // screen is covered when it opens.
        foreach (var slider in __instance.GetComponentsInChildren<Slider>(true))
            Hit(slider);
    }
}

[HarmonyPatch]
internal static class DragPos // 拖动位置 
{
    /// <summary>
    /// Returning false makes Harmony skip this patch when the Unity UI build has no such helper,
    /// instead of failing at patch time.
    /// </summary>
    private static bool Prepare()
    {
        return TargetMethod() != null;
    }

    private static MethodBase? TargetMethod() // 目标方法
    {
        var type = AccessTools.TypeByName("UnityEngine.UI.MultipleDisplayUtilities"); // 找到UI的目标类型
        return AccessTools.Method(type, "GetRelativeMousePositionForDrag");
    }

    [HarmonyPostfix] // 被执行的方法
    private static void Postfix(PointerEventData eventData, ref Vector2 position, ref bool __result)
    {
        if (__result) return;
        position = eventData.position; // 使用原本以检测到的位置
        __result = true;
    }
}

[HarmonyPatch(typeof(InputSystemUIInputModule), "ProcessPointerButtonDrag")] // 处理拖拽
internal static class PointerDrag
{
    private static bool Prepare()
    {
        return AccessTools.Method(typeof(InputSystemUIInputModule), "ProcessPointerButtonDrag") != null;
    }

    [HarmonyPrefix]
    private static void Prefix(ExtendedPointerEventData eventData)
    {
        if (eventData == null || eventData.pointerDrag == null) return;
        // Other dragged objects keep their delta unchanged.
        if (eventData.pointerDrag.GetComponent<Slider>() == null &&
            eventData.pointerDrag.GetComponent<Scrollbar>() == null) return; // 如果没有这两个部件

        // sqrMagnitude avoids a square root; any exactly zero movement becomes a 0.01 horizontal
        // delta.
        if (eventData.delta.sqrMagnitude <= 0f) // 如果拖拽长度等于0
            eventData.delta = new Vector2(0.01f, 0f); // 给事件数据个数值去用
    }
}

[HarmonyPatch(typeof(UISettings), "Update")]
internal static class UISettingsUpdatePatch
{
    [HarmonyPostfix]
    private static void Postfix(UISettings __instance)
    {
        // Runs after the game's own Update each frame, so the controller sees input after the
        // settings screen has handled it.
        ModSettingsMenuController.CaptureInput(__instance);
    }
}
