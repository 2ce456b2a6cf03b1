/*
 * Code-behind for the main window. It takes MainViewModel as its data context, keeps the log box
 * scrolled to its newest line, and blocks non-digit typing in a text box.
 */
using FlashGordon.ViewModels;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FlashGordon
{
	/// <summary>
	/// Interaction logic for MainView.xaml
	/// </summary>
	public partial class MainView : Window
    {
        private readonly MainViewModel viewModel;
        public MainView(MainViewModel viewModel)
        {
            DataContext = this.viewModel = viewModel;
            InitializeComponent();
        }

        private void TextBoxBase_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Focus moves to the log box so the caret move and the scroll take effect, then goes
            // back to the previous element, so log updates do not take over typing in other
            // fields.
            var focusedElement = FocusManager.GetFocusedElement(this);
            logTextBox.Focus();
            logTextBox.CaretIndex = logTextBox.Text.Length;
            logTextBox.ScrollToEnd();
            FocusManager.SetFocusedElement(this, focusedElement);
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            // Setting Handled rejects any typed chunk that holds a non-digit: "4a" is blocked
            // while "42" is accepted.
            e.Handled = regex.IsMatch(e.Text);
        }
    }
}
