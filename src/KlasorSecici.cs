/*
 * Shows a folder picker owned by the given window and returns the chosen path, or null on cancel;
 * the dialog is disposed after each use.
 */
using System.Windows.Forms;

namespace TelroDex
{
    /// <summary>Klasör seçme penceresi; vazgeçilirse null.</summary>
    internal static class KlasorSecici
    {
        public static string Sec(IWin32Window sahip, string baslik)
        {
            using (var pencere = new FolderBrowserDialog { Description = baslik, ShowNewFolderButton = true })
                return pencere.ShowDialog(sahip) == DialogResult.OK ? pencere.SelectedPath : null;
        }
    }
}
