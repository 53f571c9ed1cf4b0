using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.ML.OnnxRuntime;

namespace Selrovel.Voice;

/// <summary>Keeps the voice detection library from reporting anything home.</summary>
internal static class OnnxTelemetry
{
    private const string Switch = "ORT_DISABLE_TELEMETRY";
    private static readonly Lock Gate = new();
    private static bool _environmentSet;
    private static bool _asked;

    /// <summary>Sets the library's telemetry switch in the environment, before the library is loaded.</summary>
    public static void SwitchOffBeforeLoading()
    {
        lock (Gate)
        {
            // The environment is only changed once per process.
            if (_environmentSet) return;

            Environment.SetEnvironmentVariable(Switch, "1");

            // Setting the variable through .NET alone is not seen by native code reading the
            // process environment on Unix, so libc's copy is set too; a failure refuses to start.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && setenv(Switch, "1", overwrite: 1) != 0)
                throw new InvalidOperationException("The voice model's library could not be told to keep its telemetry off, so it is not started.");

            _environmentSet = true;
        }
    }

    /// <summary>Asks the library itself to keep quiet, before it is first used.</summary>
    public static void SwitchOffInTheLibrary()
    {
        lock (Gate)
        {
            if (_asked) return;

            // Only done once per process; the telemetry gate makes repeated calls cheap.
            OrtEnv.Instance().DisableTelemetryEvents();
            _asked = true;
        }
    }

    [DllImport("libc")]
    private static extern int setenv([MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.LPStr)] string value, int overwrite);
}
