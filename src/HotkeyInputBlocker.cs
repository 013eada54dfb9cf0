/*
 * Decides whether a named game button should be ignored because one of its keyboard keys is the
 * main key of a configured hotkey whose modifiers are all held right now. UpdateBlockedKeys
 * rebuilds the shared Blocked set at most once per frame. IsBlocked then checks each control bound
 * to the button against that set.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine.InputSystem;

namespace SkeletonCommander;

internal static partial class HotkeyInputBlocker
{
    /// <summary>
    /// The shape matches a ZInput method that converts a legacy key code into an Input System key
    /// and returns whether the conversion succeeded.
    /// </summary>
    private delegate bool KeyCodeToKey(UnityEngine.KeyCode keyCode, out UnityEngine.InputSystem.Key key);

    /// <summary>
    /// nameof yields the field's own name, so the lookup binds to the ZInput method with exactly
    /// that name.
    /// </summary>
    private static readonly KeyCodeToKey TryKeyCodeToKey = AccessTools.MethodDelegate<KeyCodeToKey>(AccessTools.Method(typeof(ZInput), nameof(TryKeyCodeToKey)));
    private static readonly HashSet<Key> Blocked = new HashSet<Key>();
    /// <summary>
    /// Starts at -1 so the first call in any frame rebuilds the set, since frame counts never go
    /// below zero.
    /// </summary>
    private static int _blockedFrame = -1;

    public static bool IsBlocked(string buttonName)
    {
        UpdateBlockedKeys();
        if (Blocked.Count == 0 || ZInput.instance == null)
        {
            return false;
        }

        ZInput.ButtonDef buttonDef = ZInput.instance.GetButtonDef(buttonName);
        if (buttonDef == null)
        {
            return false;
        }

        // Only keyboard controls can match, so mouse and gamepad bindings of the same button are
        // never blocked.
        foreach (InputControl control in buttonDef.ButtonAction.controls)
        {
            if (control is UnityEngine.InputSystem.Controls.KeyControl key && Blocked.Contains(key.keyCode))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Blocks the main key of every hotkey whose modifiers are all held; worked out once per frame,
    /// as every button asks in the same frame.
    /// </summary>
    private static void UpdateBlockedKeys()
    {
        if (_blockedFrame == UnityEngine.Time.frameCount)
        {
            return;
        }

        _blockedFrame = UnityEngine.Time.frameCount;
        Blocked.Clear();
        foreach (var hotkey in SkeletonCommanderPlugin.Hotkeys)
        {
            var shortcut = hotkey.Value;
            // A hotkey set to None blocks nothing.
            if (shortcut.MainKey != UnityEngine.KeyCode.None && shortcut.Modifiers.All(ZInput.GetKey) && TryKeyCodeToKey(shortcut.MainKey, out var key))
            {
                // A main key that cannot be converted leaves its hotkey unblocked rather than
                // failing.
                Blocked.Add(key);
            }
        }
    }
}
