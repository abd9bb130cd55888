/*
 * Unity component that forwards each frame's Update and LateUpdate to
 * ModSettingsMenuController.Update and Late.
 */
using System;
using UnityEngine;
using ModSettingsMenu.Runtime;

namespace ModSettingsMenu.Runtime;

internal sealed class ModSettingsInput : MonoBehaviour
{
    public ModSettingsInput(IntPtr pointer) : base(pointer) { }

    private void Update()
    {
        ModSettingsMenuController.Update();
    }

    private void LateUpdate()
    {
        ModSettingsMenuController.Late();
    }
}
