/*
 * Shows a folder dialog owned by the window behind the given handle and starting at initial, and
 * returns the chosen path, or null when cancelled.
 */
using System;
using System.Windows.Forms;

namespace Homesickness.Launcher.Ui {
    internal static class FolderPicker {
        public static string Pick(IntPtr owner, string initial, string title) {
            using (var dialog = new FolderBrowserDialog { Description = title, SelectedPath = initial ?? "", ShowNewFolderButton = true }) {
                return dialog.ShowDialog(Control.FromHandle(owner)) == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }
    }
}
