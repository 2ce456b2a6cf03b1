using System;
using System.Windows;

namespace Solvotec.MVVM
{
    public static class DispatchService
    {
        /// <summary>
        /// Runs the action on the UI thread, waiting for it; on that thread, or with no
        /// application, it runs at once.
        /// </summary>
        public static void Invoke(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }
    }
}
