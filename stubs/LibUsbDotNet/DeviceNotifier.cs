// Replacement for LibUsbDotNet's device notifier, which NuGet does not serve here: only what
// USBService uses. On Linux it polls the USB device folders and reports devices that come and go.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.Main
{
    public enum EventType
    {
        DeviceArrival,
        DeviceRemoveComplete
    }
}

namespace LibUsbDotNet.DeviceNotify
{
    public interface IDeviceNotifier
    {
        bool Enabled { get; set; }

        event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
    }

    /// <summary>
    /// The vendor and product id of the device that came or went.
    /// </summary>
    public class UsbDeviceNotifyInfo
    {
        public int IdVendor { get; internal set; }
        public int IdProduct { get; internal set; }
    }

    public class DeviceNotifyEventArgs : EventArgs
    {
        public UsbDeviceNotifyInfo Device { get; internal set; }
        public EventType EventType { get; internal set; }
    }

    public static class DeviceNotifier
    {
        /// <summary>
        /// Returns an enabled notifier; devices already present raise nothing.
        /// </summary>
        public static IDeviceNotifier OpenDeviceNotifier()
        {
            return new LinuxDeviceNotifier();
        }
    }

    /// <summary>
    /// While Enabled, polls /sys/bus/usb/devices, or the folder named by USB_DEVICES_DIR; each
    /// device folder holds idVendor and idProduct as hex text.
    /// </summary>
    class LinuxDeviceNotifier : IDeviceNotifier
    {
        const int POLL_INTERVAL = 200;
        const string DEFAULT_DEVICES_DIR = "/sys/bus/usb/devices";

        readonly string devicesDir;
        readonly Timer timer;
        readonly object sync = new object();
        Dictionary<string, UsbDeviceNotifyInfo> known;
        bool enabled;

        public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;

        public LinuxDeviceNotifier()
        {
            devicesDir = Environment.GetEnvironmentVariable("USB_DEVICES_DIR") ?? DEFAULT_DEVICES_DIR;
            timer = new Timer(_ => Poll());
            Enabled = true;
        }

        public bool Enabled
        {
            get => enabled;
            set
            {
                lock (sync)
                {
                    if (value && !enabled)
                    {
                        known = Scan();
                    }
                    enabled = value;
                    timer.Change(value ? POLL_INTERVAL : Timeout.Infinite, value ? POLL_INTERVAL : Timeout.Infinite);
                }
            }
        }

        void Poll()
        {
            var events = new List<DeviceNotifyEventArgs>();
            lock (sync)
            {
                if (!enabled)
                {
                    return;
                }
                var now = Scan();
                events.AddRange(now.Where(x => !known.ContainsKey(x.Key))
                    .Select(x => new DeviceNotifyEventArgs { Device = x.Value, EventType = EventType.DeviceArrival }));
                events.AddRange(known.Where(x => !now.ContainsKey(x.Key))
                    .Select(x => new DeviceNotifyEventArgs { Device = x.Value, EventType = EventType.DeviceRemoveComplete }));
                known = now;
            }
            foreach (var e in events)
            {
                OnDeviceNotify?.Invoke(this, e);
            }
        }

        Dictionary<string, UsbDeviceNotifyInfo> Scan()
        {
            var devices = new Dictionary<string, UsbDeviceNotifyInfo>();
            if (!Directory.Exists(devicesDir))
            {
                return devices;
            }
            foreach (var dir in Directory.GetDirectories(devicesDir))
            {
                try
                {
                    devices[dir] = new UsbDeviceNotifyInfo
                    {
                        IdVendor = int.Parse(File.ReadAllText(Path.Combine(dir, "idVendor")).Trim(), NumberStyles.HexNumber),
                        IdProduct = int.Parse(File.ReadAllText(Path.Combine(dir, "idProduct")).Trim(), NumberStyles.HexNumber)
                    };
                }
                catch (Exception)
                {
                    // Interfaces, hubs' ports and a folder still being written have no ids yet.
                }
            }
            return devices;
        }
    }
}
