using System.Windows;

namespace Solvotec.MVVM.UI
{
    /// <summary>
    /// Shows a message box and returns the button the user chose.
    /// </summary>
    public interface IMessageVisualizer
    {
        MessageBoxResult Show(string message, string caption, MessageBoxButton buttons, MessageBoxImage image);

        MessageBoxResult Show(Window owner, string message, string caption, MessageBoxButton buttons, MessageBoxImage image);
    }
}
