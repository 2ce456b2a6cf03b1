/*
 * Drives the device services end to end. Each instance builds the container in OTP mode over a
 * fresh temporary board folder and collects every line the programmer reports. The tests flash
 * DfuSe files, set read protection through option bytes, and write, lock and read back OTP blocks.
 */
using FlashGordon.Models;
using FlashGordon.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Unity;
using Xunit;

namespace FlashGordon.Tests
{
    /// <summary>
    /// DfuService and the services around it, as BootStrapper joins them, against the dfu-util
    /// stand-in and a new board in its own folder.
    /// </summary>
    [Collection("Environment")]
    public class BoardTests : IDisposable
    {
        readonly string board = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        readonly List<string> output = new List<string>();
        readonly IUnityContainer container = new UnityContainer();
        readonly IProgrammerService dfu;

        public BoardTests()
        {
            // Set before Configure and Resolve so the services see this test's folder; the
            // variable is process-wide, hence the Environment collection.
            Environment.SetEnvironmentVariable("DFU_DEVICE_DIR", board);
            BootStrapper.Configure(container, new Config { Mode = PrgMode.OTP });
            dfu = container.Resolve<IProgrammerService>();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DFU_DEVICE_DIR", null);
            Directory.Delete(board, true);
        }

        /// <summary>
        /// The async service calls may report from other threads, so adding to the list is locked.
        /// </summary>
        void Output(string line)
        {
            lock (output)
            {
                output.Add(line);
            }
        }

        /// <summary>
        /// A DfuSe file with one target holding one element at the start of flash.
        /// </summary>
        string WriteDfuSe(byte[] image)
        {
            // An element is a 4-byte address, a 4-byte size, then the image, with BitConverter
            // using the host's byte order; for 3000 bytes the element is 3008 bytes.
            var element = BitConverter.GetBytes(0x08000000).Concat(BitConverter.GetBytes(image.Length)).Concat(image).ToArray();
            // The 260 zero bytes fill the alternate setting, named flag and 255-byte name of a
            // DfuSe target prefix; a 3000-byte image gives 6 + 260 + 4 + 4 + 3008 = 3282 bytes.
            var target = Encoding.ASCII.GetBytes("Target").Concat(new byte[260])
                .Concat(BitConverter.GetBytes(element.Length)).Concat(BitConverter.GetBytes(1)).Concat(element).ToArray();
            var file = Path.Combine(board, "firmware.dfu");
            // 11 is the prefix's own length (signature, version, size, target count), so a
            // 3000-byte image gives a size field of 3293; 16 zero bytes take the suffix's place.
            File.WriteAllBytes(file, Encoding.ASCII.GetBytes("DfuSe").Concat(new byte[] { 1 })
                .Concat(BitConverter.GetBytes(11 + target.Length)).Concat(new byte[] { 1 }).Concat(target).Concat(new byte[16]).ToArray());
            return file;
        }

        async Task SetReadProtection()
        {
            var ob = container.Resolve<IOBService>();
            Assert.Equal(FlashResult.Ok, await dfu.WriteOB(ob.CreateOBFileWithRDP(), ob.GetOBAddress(), Output));
        }

        [Fact]
        public async Task FlashesADfuSeFileAndRefusesAnyOther()
        {
            Assert.Equal(FlashResult.Ok, await dfu.Flash(WriteDfuSe(new byte[3000]), Output));
            // Lines may be null, hence the check.
            Assert.Contains(output, x => x != null && x.Contains("100%"));
            Assert.Contains(output, x => x != null && x.Contains("parsing element 1, address 0x08000000, size 3000"));

            var notDfuSe = Path.Combine(board, "firmware.hex");
            File.WriteAllText(notDfuSe, ":020000040800F2");
            Assert.Equal(FlashResult.Error, await dfu.Flash(notDfuSe, Output));
        }

        [Fact]
        public async Task FlashRemovesReadProtectionFirst()
        {
            await SetReadProtection();

            Assert.Equal(FlashResult.Ok, await dfu.Flash(WriteDfuSe(new byte[100]), Output));
            // A protected board must still flash, after a step that disconnects, erases and resets
            // it.
            Assert.Contains("Device disconnects, erases flash and resets now", output);
        }

        [Fact]
        public async Task OTPBlockIsWrittenLockedAndReadBack()
        {
            var otp = container.Resolve<IOTPService>();
            // Built as the container builds it, less the message box, which needs WPF.
            var flash = new FlashService(container.Resolve<Config>(), dfu, otp, container.Resolve<IDataService>(),
                container.Resolve<IOBService>(), null, container.Resolve<Repositories.IPcbNameRepository>());

            var memory = await dfu.ReadOTPMemory(Output);
            // A fresh board has no locked OTP block, so the index is -1 and ReadOTP finds no
            // entry.
            Assert.Equal(-1, memory.GetLastLockedBlockIdx());
            Assert.Null(await flash.ReadOTP(Output));

            // Block 1 is written, then locked at its own lock address; ReadOTP must then return it
            // as index 1.
            Assert.Equal(FlashResult.Ok, await dfu.WriteOTP(otp.CreateOTPFile("DHP10", "B2", 123456789), otp.GetOTPBlockAddress(1), Output));
            Assert.Equal(FlashResult.Ok, await dfu.WriteOTP(otp.CreateOTPLockFile(), otp.GetOTPBlockLockAddress(1), Output));

            var entry = await flash.ReadOTP(Output);
            Assert.Equal("DHP10", entry.PCBName);
            Assert.Equal("B2", entry.PCBRev);
            Assert.Equal(123456789, entry.Serial);
            Assert.Equal(1, entry.Index);
            Assert.True(entry.IsValid());
            Assert.False(flash.IsBusy);

            await SetReadProtection();
            // Once read protection is on, reading OTP memory returns null.
            Assert.Null(await dfu.ReadOTPMemory(Output));
        }
    }
}
