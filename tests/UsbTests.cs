/*
 * Exercises USBService against a temporary device folder named by USB_DEVICES_DIR. The test plugs
 * devices in by creating folders and unplugs them by deleting those folders. It then waits for the
 * service's connect and disconnect events.
 */
using FlashGordon.Services;
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace FlashGordon.Tests
{
    /// <summary>
    /// Tests that set environment variables share this collection, which never runs in parallel.
    /// </summary>
    [CollectionDefinition("Environment", DisableParallelization = true)]
    public class EnvironmentCollection
    {
    }

    [Collection("Environment")]
    public class UsbTests : IDisposable
    {
        readonly string devices = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public UsbTests()
        {
            Environment.SetEnvironmentVariable("USB_DEVICES_DIR", devices);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("USB_DEVICES_DIR", null);
            Directory.Delete(devices, true);
        }

        /// <summary>
        /// Each device is one folder holding idVendor and idProduct files, each ending in a
        /// newline.
        /// </summary>
        void Plug(string name, string vendor, string product)
        {
            var dir = Directory.CreateDirectory(Path.Combine(devices, name)).FullName;
            File.WriteAllText(Path.Combine(dir, "idVendor"), vendor + "\n");
            File.WriteAllText(Path.Combine(dir, "idProduct"), product + "\n");
        }

        [Fact]
        public void RaisesConnectAndDisconnectOnlyForTheBoardInDfuMode()
        {
            var connected = new ManualResetEventSlim();
            var disconnected = new ManualResetEventSlim();
            var usb = new USBService();
            usb.OnConnect += (s, e) => connected.Set();
            usb.OnDisconnect += (s, e) => disconnected.Set();

            Plug("1-2", "046d", "c52b");
            // Another vendor and product must raise nothing within a second; only 0483:df11 must
            // connect.
            Assert.False(connected.Wait(1000));

            Plug("1-1", "0483", "df11");
            Assert.True(connected.Wait(5000));
            Assert.False(disconnected.IsSet);

            Directory.Delete(Path.Combine(devices, "1-1"), true);
            Assert.True(disconnected.Wait(5000));
            // Keeps the service reachable until here; after its last use it could otherwise be
            // collected before the disconnect is seen.
            GC.KeepAlive(usb);
        }
    }
}
