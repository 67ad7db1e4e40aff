/*
 * Checks and requests macOS privacy permissions through P/Invoke into CoreGraphics,
 * ApplicationServices and CoreFoundation, and opens the matching System Settings panes. Every
 * entry point takes a log callback and reports what it did. Off macOS the Has methods report
 * granted, while the request, pane and capture-verification methods log and report failure without
 * any native call. VerifyCaptureAsync takes one real frame of the main display on a worker thread
 * and separates a refused capture from one that failed for another reason.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace pl.elmetix.MyDeskViewerP;

/// <summary>
/// Result of one real capture attempt. TccDenied means macOS refused the capture itself.
/// </summary>
internal sealed record MacCaptureCheck(bool Verified, bool TccDenied, string Message);

/// <summary>
/// macOS privacy (TCC) checks, prompts and settings panes. Elsewhere checks report granted.
/// </summary>
internal static class MacPermissions
{
    private const string Fw = "/System/Library/Frameworks/";
    private const string CG = Fw + "CoreGraphics.framework/CoreGraphics";
    private const string AX = Fw + "ApplicationServices.framework/ApplicationServices";
    private const string CF = Fw + "CoreFoundation.framework/CoreFoundation";
    private const string PaneBase = "x-apple.systempreferences:com.apple.preference.security?";
    /// <summary>
    /// Marshals the one-byte native boolean return values of the TCC functions.
    /// </summary>
    private const UnmanagedType B = UnmanagedType.I1;
    private const uint Utf8Encoding = 0x08000100;

    internal static bool HasScreenRecordingPermission(Action<string> log)
    {
        if (!OperatingSystem.IsMacOS()) return true;
        // The preflight only reads the current state and shows no system prompt.
        bool granted = CGPreflightScreenCaptureAccess();
        log($"TCC: screen recording preflight={granted}");
        return granted;
    }

    internal static bool RequestScreenRecordingPermission(Action<string> log)
    {
        if (!MacOnly(log, "Screen recording request")) return false;
        // Unlike the preflight, this asks macOS to prompt the user when access is not yet granted.
        bool granted = CGRequestScreenCaptureAccess();
        log($"TCC: screen recording request={granted}");
        return granted;
    }

    internal static bool HasAccessibilityPermission(Action<string> log)
    {
        if (!OperatingSystem.IsMacOS()) return true;
        bool trusted = AXIsProcessTrusted();
        log($"TCC: accessibility trusted={trusted}");
        return trusted;
    }

    internal static bool RequestAccessibilityPermission(Action<string> log)
    {
        if (!MacOnly(log, "Accessibility request")) return false;
        // Both handles start at zero, so the finally block releases only what was actually
        // created.
        IntPtr key = IntPtr.Zero, dict = IntPtr.Zero;
        try
        {
            IntPtr cf = NativeLibrary.Load(CF);
            // kCFBooleanTrue is a pointer variable, so its value is read; the callback exports are
            // structs, so their addresses are passed as they are.
            IntPtr yes = Marshal.ReadIntPtr(NativeLibrary.GetExport(cf, "kCFBooleanTrue"));
            // These two calls build the one-entry dictionary { AXTrustedCheckOptionPrompt: true },
            // which makes the trust check show the system prompt when the process is not yet
            // trusted.
            key = CFStringCreateWithCString(IntPtr.Zero, "AXTrustedCheckOptionPrompt", Utf8Encoding);
            dict = CFDictionaryCreate(IntPtr.Zero, [key], [yes], 1,
                NativeLibrary.GetExport(cf, "kCFTypeDictionaryKeyCallBacks"),
                NativeLibrary.GetExport(cf, "kCFTypeDictionaryValueCallBacks"));
            bool trusted = AXIsProcessTrustedWithOptions(dict);
            log($"TCC: accessibility prompt, trusted={trusted}");
            return trusted;
        }
        catch (Exception e)
        {
            log("TCC: accessibility prompt failed: " + e.Message);
            return false;
        }
        finally
        {
            // Both objects come from Create functions, so this code owns them and releases them
            // here; kCFBooleanTrue is a shared constant and is not released. The dictionary
            // retains its key through the type callbacks, so releasing the key afterwards does not
            // leave the dictionary without it.
            if (dict != IntPtr.Zero) CFRelease(dict);
            if (key != IntPtr.Zero) CFRelease(key);
        }
    }

    internal static void OpenScreenSettings(Action<string> log) => OpenPane(log, "Privacy_ScreenCapture");
    internal static void OpenAccessibilitySettings(Action<string> log) => OpenPane(log, "Privacy_Accessibility");
    internal static void OpenFullDiskAccessSettings(Action<string> log) => OpenPane(log, "Privacy_AllFiles");

    internal static Task<MacCaptureCheck> VerifyCaptureAsync(Action<string> log)
    {
        if (!OperatingSystem.IsMacOS())
        {
            log("TCC: capture verification applies to macOS only");
            return Task.FromResult(new MacCaptureCheck(false, false, "Screen capture verification is available on macOS only."));
        }
        // The capture runs on a thread-pool thread so that copying a full-display image does not
        // block the caller.
        return Task.Run(() =>
        {
            try
            {
                var frame = CaptureMainDisplay();
                // A null image is the only result reported with TccDenied true; exceptions below
                // report false.
                if (frame is null)
                {
                    log("TCC: CGDisplayCreateImage returned null");
                    return new MacCaptureCheck(false, true, "macOS refused the screen capture.");
                }
                log($"TCC: captured {frame.Width}x{frame.Height}, {frame.Bgra.Length} bytes");
                // Verified also requires a non-zero size and byte count, though the message
                // describes the frame either way.
                bool ok = frame.Width > 0 && frame.Height > 0 && frame.Bgra.Length > 0;
                return new MacCaptureCheck(ok, false, $"Captured one {frame.Width}x{frame.Height} frame of the main display.");
            }
            catch (Exception e)
            {
                log("TCC: capture failed: " + e);
                return new MacCaptureCheck(false, false, "Screen capture failed: " + e.Message);
            }
        });
    }

    private static RawScreenFrame? CaptureMainDisplay()
    {
        IntPtr image = CGDisplayCreateImage(CGMainDisplayID());
        if (image == IntPtr.Zero) return null;
        IntPtr data = IntPtr.Zero;
        try
        {
            // The checked casts turn an out-of-range native size into an OverflowException, which
            // VerifyCaptureAsync catches and reports as a failed capture.
            int width = checked((int)CGImageGetWidth(image));
            int height = checked((int)CGImageGetHeight(image));
            // The row stride is kept separately because rows may be padded beyond width times
            // bytes per pixel.
            int stride = checked((int)CGImageGetBytesPerRow(image));
            IntPtr provider = CGImageGetDataProvider(image);
            data = provider == IntPtr.Zero ? IntPtr.Zero : CGDataProviderCopyData(provider);
            if (data == IntPtr.Zero) throw new InvalidOperationException("the image has no pixel data");
            // The bytes are copied into managed memory before the CFData is released in finally,
            // because the byte pointer belongs to that CFData.
            var bytes = new byte[checked((int)CFDataGetLength(data))];
            Marshal.Copy(CFDataGetBytePtr(data), bytes, 0, bytes.Length);
            return new RawScreenFrame(width, height, stride, bytes);
        }
        finally
        {
            if (data != IntPtr.Zero) CFRelease(data);
            // The image from CGDisplayCreateImage is owned here and is released on every path,
            // including exceptions.
            CFRelease(image);
        }
    }

    private static void OpenPane(Action<string> log, string pane)
    {
        if (!MacOnly(log, "Settings pane " + pane)) return;
        try
        {
            // ArgumentList passes the pane address as a single argument with no shell parsing. The
            // started process is disposed at once, without waiting for it.
            var psi = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
            psi.ArgumentList.Add(PaneBase + pane);
            Process.Start(psi)?.Dispose();
            log("TCC: opened System Settings " + pane);
        }
        catch (Exception e)
        {
            log($"TCC: opening {pane} failed: {e.Message}");
        }
    }

    /// <summary>
    /// This is the shared guard for the request and pane methods: off macOS it logs the action name
    /// and returns false.
    /// </summary>
    private static bool MacOnly(Action<string> log, string what)
    {
        if (OperatingSystem.IsMacOS()) return true;
        log(what + " applies to macOS only");
        return false;
    }

    /// <summary>
    /// These are the native entry points. CF objects returned by the Create or Copy functions are
    /// released with CFRelease by the methods above.
    /// </summary>
    [DllImport(CG)] [return: MarshalAs(B)] private static extern bool CGPreflightScreenCaptureAccess();
    [DllImport(CG)] [return: MarshalAs(B)] private static extern bool CGRequestScreenCaptureAccess();
    [DllImport(CG)] private static extern uint CGMainDisplayID();
    [DllImport(CG)] private static extern IntPtr CGDisplayCreateImage(uint display);
    [DllImport(CG)] private static extern nuint CGImageGetWidth(IntPtr image);
    [DllImport(CG)] private static extern nuint CGImageGetHeight(IntPtr image);
    [DllImport(CG)] private static extern nuint CGImageGetBytesPerRow(IntPtr image);
    [DllImport(CG)] private static extern IntPtr CGImageGetDataProvider(IntPtr image);
    [DllImport(CG)] private static extern IntPtr CGDataProviderCopyData(IntPtr provider);
    [DllImport(AX)] [return: MarshalAs(B)] private static extern bool AXIsProcessTrusted();
    [DllImport(AX)] [return: MarshalAs(B)] private static extern bool AXIsProcessTrustedWithOptions(IntPtr options);
    [DllImport(CF)] private static extern IntPtr CFStringCreateWithCString(IntPtr alloc, [MarshalAs(UnmanagedType.LPUTF8Str)] string text, uint encoding);
    [DllImport(CF)] private static extern IntPtr CFDictionaryCreate(IntPtr alloc, IntPtr[] keys, IntPtr[] values, nint count, IntPtr keyCallBacks, IntPtr valueCallBacks);
    [DllImport(CF)] private static extern IntPtr CFDataGetBytePtr(IntPtr data);
    [DllImport(CF)] private static extern nint CFDataGetLength(IntPtr data);
    [DllImport(CF)] private static extern void CFRelease(IntPtr obj);
}
