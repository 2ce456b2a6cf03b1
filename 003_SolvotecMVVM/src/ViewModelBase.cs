using Solvotec.MVVM.UI;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Unity;

namespace Solvotec.MVVM
{
    /// <summary>
    /// Base of the view models: change notification, and services resolved from Resolver.Container.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Registers the UI services that view models ask for and the program does not register.
        /// </summary>
        public static void RegisterKnownServiceTypes()
        {
            Resolver.Container.RegisterType<IBrowseVisualizer, BrowseVisualizer>();
        }

        /// <summary>
        /// Raises PropertyChanged for the calling property.
        /// </summary>
        protected void NotifyChange([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected T Service<T>()
        {
            return Resolver.Container.Resolve<T>();
        }
    }
}
