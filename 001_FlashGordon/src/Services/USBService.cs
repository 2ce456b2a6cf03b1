/*
 * Watches USB plug events through LibUsbDotNet's device notifier and raises OnConnect or
 * OnDisconnect only for two fixed vendor/product id pairs. The notifier is opened in the
 * constructor, and the finalizer disables it and unsubscribes.
 */
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.Main;
using System;

namespace FlashGordon.Services
{
    public class USBService : IUSBService {

        public event EventHandler OnConnect;
        public event EventHandler OnDisconnect;

        readonly IDeviceNotifier usbDeviceNotifier;

        public USBService() {

            usbDeviceNotifier = DeviceNotifier.OpenDeviceNotifier();
            usbDeviceNotifier.OnDeviceNotify += UsbDeviceNotifier_OnDeviceNotify;
        }

        ~USBService() {

            usbDeviceNotifier.Enabled = false;
            usbDeviceNotifier.OnDeviceNotify -= UsbDeviceNotifier_OnDeviceNotify;
        }

        void UsbDeviceNotifier_OnDeviceNotify(object sender, DeviceNotifyEventArgs e) {

            // Each pair needs both its product and vendor id to match; any other device and any
            // other event type is ignored.
            if (((e.Device.IdProduct == 57105) && (e.Device.IdVendor == 1155)) || ((e.Device.IdProduct == 262) && (e.Device.IdVendor == 12619))) {

                if (e.EventType == EventType.DeviceArrival) {

                    OnConnect?.Invoke(this, EventArgs.Empty);
                }

                if (e.EventType == EventType.DeviceRemoveComplete) {

                    OnDisconnect?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
