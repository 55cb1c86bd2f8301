using System.Windows.Forms;

namespace Vibe.MouseAndKeyboardSound;

/// <summary>
/// The startup call that newer .NET generates from the project file. A .NET Framework build has no
/// such generator, so its plainest form is written here.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
