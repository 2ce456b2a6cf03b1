/*
 * Adapts an action and an optional condition to WPF's ICommand; both ignore the command parameter.
 */
using System;
using System.Windows.Input;

namespace Solvotec.MVVM
{
    /// <summary>
    /// A command that runs an action; WPF asks canExecute again whenever CommandManager suggests it.
    /// </summary>
    public class RelayCommand : ICommand
    {
        readonly Action execute;
        /// <summary>
        /// Null means the command can always execute.
        /// </summary>
        readonly Func<bool> canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        /// <summary>
        /// Nothing here raises the event; to refresh bound controls at once, call
        /// CommandManager.InvalidateRequerySuggested.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute();
        }

        public void Execute(object parameter)
        {
            execute();
        }
    }
}
