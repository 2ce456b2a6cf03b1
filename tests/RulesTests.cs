/*
 * Checks OTP and data-file rules without a device. It covers what OTPService accepts, how an
 * OTPEntry round-trips and detects changed data, and the block range of OTPMemory. It also pins
 * the OTP addresses and how DataService writes the day's CSV.
 */
using FlashGordon.Models;
using FlashGordon.Services;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace FlashGordon.Tests
{
    public class RulesTests
    {
        readonly OTPService otp = new OTPService();

        [Fact]
        public void OTPRules()
        {
            // Both names are refused, each with serial -1.
            Assert.Null(otp.CreateOTPFile("ABCDEFGHIJK", "A", -1));
            Assert.Null(otp.CreateOTPFile("DHP10AB", "A", -1));

            var data = new OTPEntry("PCB", "R1", 42).Data;
            Assert.True(new OTPEntry(data.ToList(), 0).IsValid());
            // Flipping one bit of the data must make the entry invalid.
            data[3] ^= 0x01;
            Assert.False(new OTPEntry(data.ToList(), 0).IsValid());

            // A seven-character name must still round-trip with its serial.
            var longName = new OTPEntry(new OTPEntry("DHP10AB", "R1", 42).Data.ToList(), 0);
            Assert.Equal(42, longName.Serial);
            Assert.True(longName.IsValid());

            // A 528-byte image of 0xFF; a block index of 16 or -1 must throw.
            var memory = new OTPMemory(Enumerable.Repeat((byte)0xFF, 528).ToArray());
            Assert.Throws<ArgumentOutOfRangeException>(() => memory.GetBlock(16));
            Assert.Throws<ArgumentOutOfRangeException>(() => memory.GetBlock(-1));
            Assert.Throws<ArgumentOutOfRangeException>(() => memory.IsLocked(16));

            Assert.Equal("0x1FFF7840", otp.GetOTPBlockAddress(2));
            Assert.Equal("0x1FFF7A03", otp.GetOTPBlockLockAddress(3));
        }

        [Fact]
        public async Task DataServiceAppendsToTheDaysCsvWithOneHeader()
        {
            // The Data folder next to the assembly is removed first, so the day's file starts with
            // its header.
            var dataDir = Path.Combine(Path.GetDirectoryName(typeof(DataService).Assembly.Location), "Data");
            if (Directory.Exists(dataDir))
            {
                Directory.Delete(dataDir, true);
            }
            var service = new DataService();

            await service.Save(new OTPEntry("PCB1", "A", 1001), @"C:\fw\DHP_1.dfu");
            await service.Save(new OTPEntry("PCB2", "B", 1002), "DHP_2.dfu");

            var lines = File.ReadAllLines(Path.Combine(dataDir, $"{DateTime.Now:yyyyMMdd}_FlashGordon.csv"));
            Assert.Equal(3, lines.Length);
            Assert.Equal("S/N;PCB;Rev;OTPBlock;Firmware;Time", lines[0]);
            Assert.StartsWith("1001;PCB1;A;0;", lines[1]);
            // The firmware column holds the file name without folder or extension, and a new
            // entry's OTP block is 0.
            Assert.StartsWith("1002;PCB2;B;0;DHP_2;", lines[2]);
        }
    }
}
