using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace MiroRio.Native;

/// <summary>
/// Controls macOS Dock visibility by changing NSApplication's activation policy:
/// Regular = standard window application (Dock icon visible) / Accessory = pure menu-bar style.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacDockIcon
{
    /// <summary>
    /// Backed by long so the value is passed as the 64-bit NSInteger that setActivationPolicy:
    /// takes.
    /// </summary>
    private enum Policy : long
    {
        Regular = 0,   // NSApplicationActivationPolicyRegular
        Accessory = 1, // NSApplicationActivationPolicyAccessory
    }

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    /// <summary>
    /// objc_msgSend is bound once per call shape; each extern fixes the argument and return types
    /// for its message, so a new message needs a matching signature.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendMessage_ReturningPointer(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void SendMessage_WithLongArgument(nint receiver, nint selector, long argument);

    /// <summary>Show Dock icon (Regular).</summary>
    public static void Show() => SetPolicy(Policy.Regular);

    /// <summary>Hide Dock icon, menu-bar style (Accessory).</summary>
    public static void Hide() => SetPolicy(Policy.Accessory);

    private static void SetPolicy(Policy policy)
    {
        // Only a missing library or entry point is swallowed; any other exception reaches the
        // caller.
        try
        {
            var nsApplication = objc_getClass("NSApplication");
            var sharedApplicationSel = sel_registerName("sharedApplication");
            // sharedApplication creates NSApp if it does not exist yet, so this also works before
            // the UI has started.
            var nsApp = SendMessage_ReturningPointer(nsApplication, sharedApplicationSel);
            var setPolicySel = sel_registerName("setActivationPolicy:");
            SendMessage_WithLongArgument(nsApp, setPolicySel, (long)policy);
        }
        // No Cocoa runtime (rare / non-macOS): silently ignore.
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }
}
