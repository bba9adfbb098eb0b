using System.Windows.Forms;

namespace OBSARIX.VPN
{
    /// <summary>
    /// The start-up settings that the .NET 6+ WinForms generator writes; net48 has no generator,
    /// so they are set here by hand.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
