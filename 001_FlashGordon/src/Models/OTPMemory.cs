/*
 * Wraps a raw read of the OTP area: 16 blocks of 32 bytes, then one lock byte per block starting
 * at byte 512. A lock byte of 0 marks its block as locked, and the highest locked block is taken
 * as the last one in use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FlashGordon.Models
{
    public class OTPMemory {

        public const int OTP_START_ADDRESS = 0x1FFF7800;

        public const int OTP_BLOCK_SIZE = 32;
        public const int OTP_BLOCK_COUNT = 16;

        /// <summary>
        /// 0x1FFF7A00 - 0x1FFF7800 = 512, matching OTP_LOCK_BLOCK_OFFSET_BYTES; block 3's lock byte
        /// sits at 0x1FFF7A03.
        /// </summary>
        public const int OTP_LOCK_BLOCK_START_ADDRESS = 0x1FFF7A00;
        public const int OTP_LOCK_BLOCK_OFFSET_BYTES = 512;

        public const byte OTP_BLOCK_IS_LOCKED = 0x0;

        readonly IList<byte> data;

        public OTPMemory(IList<byte> data) {

            this.data = data;
        }

        public OTPEntry GetBlock(int idx) {

            if(idx < 0 || idx > OTP_BLOCK_COUNT - 1) {

                throw new ArgumentOutOfRangeException("idx");
            }

            return new OTPEntry(this.data.Skip(idx * OTPMemory.OTP_BLOCK_SIZE).Take(OTPMemory.OTP_BLOCK_SIZE).ToList(), idx);
        }

        public bool IsLocked(int idx) {

            if (idx < 0 || idx > OTP_BLOCK_COUNT - 1) {

                throw new ArgumentOutOfRangeException("idx");
            }

            // A lock byte missing from a short read comes back as 0 and so counts as locked.
            byte? locked = this.data.Skip(OTP_LOCK_BLOCK_OFFSET_BYTES + idx).Take(1).FirstOrDefault();
            return (locked == null || locked == OTP_BLOCK_IS_LOCKED);
        }

        public int GetLastLockedBlockIdx() {

            // Scans from block 15 down; returns -1 when no block is locked.
            for (int i = OTP_BLOCK_COUNT - 1; i >= 0; i--) {

                if (this.IsLocked(i)) {

                    return i;
                }
            }

            return -1;
        }
    }
}
