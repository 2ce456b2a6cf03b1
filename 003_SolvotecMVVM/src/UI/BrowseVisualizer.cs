/*
 * Implements IBrowseVisualizer with the standard open-file dialog, handing back its result and the
 * chosen name.
 */
using Microsoft.Win32;

namespace Solvotec.MVVM.UI
{
    public class BrowseVisualizer : IBrowseVisualizer
    {
        public bool? Show(string title, string filter, out string selectedPath)
        {
            var dialog = new OpenFileDialog
            {
                Title = title,
                Filter = filter
            };
            var result = dialog.ShowDialog();
            // FileName is read even when the user cancels; it is then empty.
            selectedPath = dialog.FileName;
            return result;
        }
    }
}
