/*
 * Implements IMessageVisualizer by passing each call unchanged to WPF's MessageBox.Show.
 */
using System.Windows;

namespace Solvotec.MVVM.UI
{
    public class MessageVisualizer : IMessageVisualizer
    {
        /// <summary>
        /// Both overloads block the calling thread until the user closes the box.
        /// </summary>
        public MessageBoxResult Show(string message, string caption, MessageBoxButton buttons, MessageBoxImage image)
        {
            return MessageBox.Show(message, caption, buttons, image);
        }

        /// <summary>
        /// The box is modal to the owner window.
        /// </summary>
        public MessageBoxResult Show(Window owner, string message, string caption, MessageBoxButton buttons, MessageBoxImage image)
        {
            return MessageBox.Show(owner, message, caption, buttons, image);
        }
    }
}
