// Stand-in: Mono's Windows Forms has no DPI modes, so this names the one mode the launcher asks for
// and setting it changes nothing and reports false.
namespace System.Windows.Forms;

internal enum HighDpiMode { PerMonitorV2 }

internal static class HighDpiModeApplication
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}
