using System.Runtime.InteropServices;





namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;





/// <summary>

/// Provides methods to bootstrap the Windows App Runtime via its C-Api.

/// </summary>

internal static class NativeMethods

{

    /// <summary>

    /// Initializes the Windows App Runtime.

    /// </summary>

    [DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true, CharSet = CharSet.Unicode)]

    internal static extern int WindowsAppRuntime_EnsureIsLoaded();

}
