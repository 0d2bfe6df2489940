/*
 * Adds or removes a "FoxTrot Helper" value under the current user's Run key so that Windows starts
 * the Helper at login, and reads that value back; any failure is logged or read as off.
 */
using Microsoft.Win32;

namespace FoxTrotHelper;

/// <summary>Looks after the Windows "start with Windows" setting (current
/// user), for people without administrator rights as well.</summary>
internal static class Startup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool IsOn()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey);
            // A missing key or a value that is not a string reads as off.
            return k?.GetValue("FoxTrot Helper") is string;
        }
        catch { return false; }
    }

    public static void Set(bool on)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on)
            {
                // The quotes keep a path with spaces in one piece.
                var cmd = $"\"{Environment.ProcessPath}\" --minimized";
                k.SetValue("FoxTrot Helper", cmd);
            }
            else
            {
                // Turning it off when it is already off raises no error.
                k.DeleteValue("FoxTrot Helper", throwOnMissingValue: false);
            }
            Log.Write("startup: start with Windows " + (on ? "on" : "off"));
        }
        catch (Exception e) { Log.Write("startup: could not change: " + e.Message); }
    }
}
