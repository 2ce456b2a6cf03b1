/*
 * Registers the configuration, the main view model and the services with a Unity container, so
 * that resolving MainViewModel also builds the dependencies its constructor asks for.
 */
using FlashGordon.Models;
using FlashGordon.Repositories;
using FlashGordon.Services;
using FlashGordon.ViewModels;
using Solvotec.MVVM.UI;
using Unity;
using Unity.Lifetime;

namespace FlashGordon
{
    public class BootStrapper
    {
        public static void Configure(IUnityContainer container, Config config)
        {
            // Config is registered as the instance passed in. MainViewModel and the PCB name
            // repository use a container-controlled lifetime, so each is created once. The other
            // mappings use Unity's default, which creates a new instance on every resolve.
            container.RegisterInstance<Config>(config)
               .RegisterType<MainViewModel>(new ContainerControlledLifetimeManager())
               .RegisterType<IFlashService, FlashService>()
               .RegisterType<IOTPService, OTPService>()
               .RegisterType<IUSBService, USBService>()
               .RegisterType<IDataService, DataService>()
               .RegisterType<IOBService, OBService>()
               .RegisterType<IMessageVisualizer, MessageVisualizer>()
               .RegisterType<IPcbNameRepository, PcbNameRepository>(new ContainerControlledLifetimeManager())
               .RegisterType<IProgrammerService, DfuService>();
        }
    }
}
