using System.Runtime.InteropServices;

namespace RedshiftSQLab;

// net48 and Mono lack these members that the sources call; each does what the newer framework's does.
internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class PlatformGaps
{
    // Mono has no Control.DeviceDpi; the program runs SystemAware, so the system DPI holds for the whole run.
    internal static int SystemDpi => systemDpi.Value;
    private static readonly Lazy<int> systemDpi = new(GetSystemDpi);

    private static int GetSystemDpi()
    {
        try { using var graphics = Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(graphics.DpiX); }
        catch (Exception ex) when (ex is ArgumentException or ExternalException) { return 96; }
    }

    extension(Application)
    {
        // net48 takes the DPI mode from the manifest; Mono has none, so there is nothing to set.
        internal static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(ObjectDisposedException)
    {
        internal static void ThrowIf(bool condition, object instance)
        {
            if (condition) throw new ObjectDisposedException(instance.GetType().FullName);
        }
    }

    extension(Array)
    {
        internal static void Fill<T>(T[] array, T value, int startIndex, int count)
        {
            for (int index = startIndex; index < startIndex + count; index++) array[index] = value;
        }
    }

    extension(nint)
    {
        internal static nint Zero => IntPtr.Zero;
    }

    extension(string text)
    {
        internal string Replace(string oldValue, string newValue, StringComparison comparison) =>
            comparison == StringComparison.Ordinal ? text.Replace(oldValue, newValue) : throw new NotSupportedException();
    }
}
