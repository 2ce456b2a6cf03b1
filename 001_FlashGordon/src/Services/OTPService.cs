/*
 * Turns OTP records and lock markers into temp files for the programmer and computes where they
 * go: block idx starts at OTP_START_ADDRESS + idx × 32, and its lock byte at
 * OTP_LOCK_BLOCK_START_ADDRESS + idx.
 */
using System.IO;
using FlashGordon.Models;
using FlashGordon.Utils;

namespace FlashGordon.Services
{
    public class OTPService : IOTPService {


        /// <summary>
        /// Returns null if the name is longer than its 6-byte field or the revision is longer than
        /// 10 characters.
        /// </summary>
        public string CreateOTPFile(string pcbName, string revName, long existingSerial = -1)
        {
            // Null names throw on Length; within the limits, OTPEntry pads the name to 6 and the
            // revision to 14 bytes.
            if (pcbName.Length > 6 || revName.Length > 10)
            {
                return null;
            }

            var file = Path.GetTempFileName();
            var entry = new OTPEntry(pcbName, revName, existingSerial);
            File.WriteAllBytes(file, entry.Data);
            return file;
        }

        public string CreateOTPLockFile()
        {
            var file = Path.GetTempFileName();
            // A single 0x00, the OTP_BLOCK_IS_LOCKED value that OTPMemory reads as locked.
            File.WriteAllBytes(file, new byte[] { 0x0 });
            return file;
        }

        public string GetOTPBlockAddress(int idx)
        {
            // Example: idx 3 gives 0x1FFF7800 + 96 = 0x1FFF7860, returned as "0x1FFF7860".
            var addr = OTPMemory.OTP_START_ADDRESS + (idx * OTPMemory.OTP_BLOCK_SIZE);
            return string.Format("0x{0}", addr.ToString("X"));
        }

        public string GetOTPBlockLockAddress(int idx)
        {
            // Example: idx 3 gives 0x1FFF7A03; idx is not range-checked here.
            var addr = OTPMemory.OTP_LOCK_BLOCK_START_ADDRESS + idx;
            return string.Format("0x{0}", addr.ToString("X"));
        }
    }
}
