/*
 * Packs a board's name, revision and serial into the 32-byte record kept in one OTP block, and
 * unpacks and checks such records. The writing constructor lays out 6 name bytes, 14 revision
 * bytes, an 8-byte serial and a 4-byte hash of the first 28 bytes. The reading constructor takes
 * the same offsets apart, and IsValid recomputes the hash to tell a written record from unused or
 * damaged bytes.
 */
using FlashGordon.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FlashGordon.Models
{
    public class OTPEntry {

        /// <summary>
        /// Raw record bytes; for parsed entries this is the list handed in, not a copy.
        /// </summary>
        List<byte> data;

        public string PCBName { get; private set; }
        public string PCBRev { get; private set; }
        public long Serial { get; private set; }
        public uint Checksum { get; private set; }

        /// <summary>
        /// Block position in OTP memory; stays 0 for entries built by the writing constructor.
        /// </summary>
        public int Index { get; private set; }

        public byte[] Data { get { return this.data.ToArray(); } }

        public OTPEntry(string pcbName, string pcbRev, long existingSerial = -1) {

            this.PCBName = pcbName;
            this.PCBRev = pcbRev;

            // -1 means "generate": the serial becomes the current time as a Windows file time, so
            // a caller cannot store -1 itself.
            if(existingSerial == -1) {

                this.Serial = DateTime.Now.ToFileTime();
            } else {

                this.Serial = existingSerial;
            }

            this.data = new List<byte>();

            // Longer names and revisions are cut to their fields, so the record stays 32 bytes.
            this.data.AddRange(OTPUtils.ToASCIIBytes(this.PCBName.PadRight(6).Substring(0, 6)));
            this.data.AddRange(OTPUtils.ToASCIIBytes(this.PCBRev.PadRight(14).Substring(0, 14)));
            // BitConverter writes the 8 serial bytes in the machine's byte order, and the reading
            // constructor assumes the same order.
            this.data.AddRange(BitConverter.GetBytes(this.Serial));
            this.Checksum = OTPUtils.GetJenkinsHash(this.data);
            this.data.AddRange(BitConverter.GetBytes(this.Checksum));
        }

        public OTPEntry(List<byte> data, int idx) {

            this.Index = idx;

            this.data = data;
            var bdata = this.data.ToArray();
            // Trim drops the space padding, so IsSame compares against unpadded input; data needs
            // at least 32 bytes or BitConverter throws.
            this.PCBName = OTPUtils.ToASCIIString(bdata.Take(6).ToArray()).Trim();
            this.PCBRev = OTPUtils.ToASCIIString(bdata.Skip(6).Take(14).ToArray()).Trim();
            this.Serial = BitConverter.ToInt64(bdata, 20);
            this.Checksum = BitConverter.ToUInt32(bdata, 28);
        }

        public bool IsValid() {

            var dataToCheck = this.data.Take(28).ToArray();
            var checksum = OTPUtils.GetJenkinsHash(dataToCheck);
            return checksum == this.Checksum;
        }

        public bool IsSame(string otherPCBName, string otherPCBRev) {

            // Exact, case-sensitive comparison; a name longer than 6 characters was cut when
            // written, so it never matches its full input.
            return this.PCBName == otherPCBName && this.PCBRev == otherPCBRev;
        }
    }
}
