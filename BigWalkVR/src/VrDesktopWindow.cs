/*
 * Makes the game's desktop window resizable and frees the mouse cursor whenever the game switches
 * to game mode. Install registers a Harmony postfix on WorldManager.SetToGameMode that calls
 * CursorManager.SetFree. When Unity is running windowed, Install also uses EnumWindows to find
 * this process's top-level window of class UnityWndClass and adds a sizing frame and a maximize
 * button to its style. The windowed check happens only once, at install time, so a later switch to
 * windowed mode leaves the style untouched.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace BigWalkVR;

internal static class VrDesktopWindow
{
    private const int GwlStyle = -16;
    private const long WsThickFrame = 0x00040000L;
    private const long WsMaximizeBox = 0x00010000L;
    private const uint SwpNoMoveSizeZOrder = 0x0007;
    private const uint SwpFrameChanged = 0x0020;
    private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr window, StringBuilder className, int maxCount);
    [DllImport("user32.dll")] private static extern IntPtr GetWindowLongPtr(IntPtr window, int index);
    [DllImport("user32.dll")] private static extern IntPtr SetWindowLongPtr(IntPtr window, int index, IntPtr value);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    internal static void Install(Harmony harmony)
    {
        // A postfix runs after SetToGameMode, so the cursor is freed after that method has
        // finished its own cursor handling.
        harmony.Patch(AccessTools.Method(typeof(WorldManager), nameof(WorldManager.SetToGameMode)),
            postfix: new HarmonyMethod(typeof(VrDesktopWindow), nameof(FreeCursor)));
        if (Screen.fullScreenMode == FullScreenMode.Windowed) MakeResizable(FindUnityWindow());
    }

    private static void FreeCursor() => CursorManager.SetFree();

    private static IntPtr FindUnityWindow()
    {
        uint currentProcess = (uint)Environment.ProcessId;
        IntPtr found = IntPtr.Zero;
        StringBuilder className = new(32);
        // EnumWindows visits each top-level window and stops as soon as the callback returns
        // false.
        EnumWindows((window, _) =>
        {
            GetWindowThreadProcessId(window, out uint processId);
            // Windows of other processes, windows of other classes and windows whose class name
            // cannot be read all keep the enumeration going. The 32-character buffer holds
            // UnityWndClass.
            if (processId != currentProcess || GetClassName(window, className, className.Capacity) == 0 ||
                className.ToString() != "UnityWndClass") return true;
            found = window;
            return false;
        }, IntPtr.Zero);
        // Throws rather than returning a zero handle, so MakeResizable never receives IntPtr.Zero.
        return found == IntPtr.Zero ? throw new InvalidOperationException("The Unity desktop window was not found.") : found;
    }

    private static void MakeResizable(IntPtr window)
    {
        IntPtr style = GetWindowLongPtr(window, GwlStyle);
        // ORs the new flags into the existing style, so all other style bits are kept.
        SetWindowLongPtr(window, GwlStyle, new IntPtr(style.ToInt64() | WsThickFrame | WsMaximizeBox));
        // Position, size and z-order stay as they are, and SWP_FRAMECHANGED makes Windows apply
        // the changed frame style right away.
        SetWindowPos(window, IntPtr.Zero, 0, 0, 0, 0, SwpNoMoveSizeZOrder | SwpFrameChanged);
    }
}
