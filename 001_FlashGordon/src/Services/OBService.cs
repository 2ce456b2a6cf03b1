/*
 * Writes a fixed 16-byte option-byte image that sets read protection to a temp file, and supplies
 * the hex address it is written to.
 */
using System.IO;

namespace FlashGordon.Services
{
    public class OBService : IOBService {

        /// <summary>
        /// GetOBAddress formats this as 0x1FFFC000.
        /// </summary>
        public const int OB_ADDRESS = 0x1FFFC000;

        readonly byte[] OB_WITH_RDP = new byte[] { 
            0xFF, 0xFF, 0x00, 0x55,
            0xFF, 0xAA, 0x00, 0x55,
            0xFF, 0xFF, 0x00, 0x00,
            0xFF, 0xFF, 0x00, 0x00,
        };

        public string CreateOBFileWithRDP()
        {
            // The caller owns the returned file; FlashService.Exit deletes it.
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, OB_WITH_RDP);
            return file;
        }

        public string GetOBAddress()
        {
            return string.Format("0x{0}", OB_ADDRESS.ToString("X"));
        }
    }
}
