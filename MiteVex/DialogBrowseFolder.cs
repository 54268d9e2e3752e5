using System.Windows.Forms;

namespace MiteVex
{
    /// <summary>
    /// The newer folder browser of the Windows API code pack is not here, so DialogAvailable is
    /// false and callers use FolderBrowserDialog; Show uses it too.
    /// </summary>
    public static class DialogBrowseFolder
    {
        public static bool DialogAvailable = false;

        /// <summary>
        /// The chosen folder, or null when the dialog is cancelled.
        /// </summary>
        public static string Show(string startFolder)
        {
            using (var fbd = new FolderBrowserDialog { SelectedPath = startFolder })
            {
                return fbd.ShowDialog() == DialogResult.OK ? fbd.SelectedPath : null;
            }
        }
    }
}
