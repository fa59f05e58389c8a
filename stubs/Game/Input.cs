// Stands in for the game's own classes: the game's input layer over the engine's keys and the host-set UI flags.
using System.Runtime.CompilerServices;
using UnityEngine;

public static class VFInput
{
    public struct InputValue
    {
        public bool pressing, onUp;
        public static InputValue Of(KeyCode key) => new InputValue { pressing = Input.GetKey(key), onUp = Input.GetKeyUp(key) };
    }

    /// <summary>A user key override; IsNull when none is set.</summary>
    public struct CombineKey
    {
        public KeyCode key;
        public int modifier;
        public bool IsNull() => key == KeyCode.None && modifier == 0;
    }

    /// <summary>State the host sets: where the pointer is and which screens are open.</summary>
    public static bool readyToBuild = true, onGUI, onGUIOperate, inputing, inScreen = true, inFullscreenGUI, inCombatScreenGUI, inScreenshotMode;
    public static CombineKey[] override_keys = new CombineKey[64];
    static int escapeUsedFrame = -1;

    public static InputValue _rollLeft { [MethodImpl(MethodImplOptions.NoInlining)] get => InputValue.Of(KeyCode.Q); }
    public static InputValue _rollRight { [MethodImpl(MethodImplOptions.NoInlining)] get => InputValue.Of(KeyCode.E); }
    public static InputValue _rotate { [MethodImpl(MethodImplOptions.NoInlining)] get => InputValue.Of(KeyCode.R); }
    public static InputValue _moveBackward { [MethodImpl(MethodImplOptions.NoInlining)] get => InputValue.Of(KeyCode.S); }
    public static InputValue _buildConfirm { [MethodImpl(MethodImplOptions.NoInlining)] get => InputValue.Of(KeyCode.Mouse0); }

    /// <summary>Escape pressed this frame and not yet used.</summary>
    public static bool escape => Input.GetKeyDown(KeyCode.Escape) && escapeUsedFrame != Time.frameCount;
    public static void UseEscape() => escapeUsedFrame = Time.frameCount;
}
