namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    //
    // SUMMARY
    //
    // The goal here is to ensure Windows App SDK components are explicitly loaded in the app process, as early as possible.
    //

    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            global::System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", global::System.AppContext.BaseDirectory);
            global::System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", global::System.Environment.ProcessId.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
            // The loader reads these two variables, so they must be set before this call; the PID
            // value ties the base directory to this process only.
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }

    internal static class NativeMethods
    {
        [global::System.Runtime.InteropServices.DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
