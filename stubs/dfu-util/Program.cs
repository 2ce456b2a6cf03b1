// Stand-in for dfu-util together with the STM32 board it programs: neither the tool's USB access
// nor a board can be had here. It takes the arguments DfuService passes, prints the progress lines
// MainViewModel.PrintToLog looks for, and keeps the board's memory in files in the folder named by
// DFU_DEVICE_DIR, else a "device" folder beside this program: flash.bin (the flash image), otp.bin
// (the 528-byte OTP area) and ob.bin (the 16 option bytes).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DfuUtil
{
    class Program
    {
        const int EXIT_OK = 0;
        const int EXIT_ERROR = 1;
        const int EXIT_READ_PROTECTED = 74;

        const uint FLASH_ADDRESS = 0x08000000;
        const int FLASH_SIZE = 0x200000;

        const uint OTP_ADDRESS = 0x1FFF7800;
        const int OTP_SIZE = 528;
        const int OTP_BLOCK_SIZE = 32;
        const int OTP_LOCK_OFFSET = 512;
        const byte OTP_BLOCK_IS_LOCKED = 0x00;

        const uint OB_ADDRESS = 0x1FFFC000;
        const int OB_SIZE = 16;
        const int RDP_OFFSET = 1;
        const byte RDP_NOT_PROTECTED = 0xAA;

        /// <summary>
        /// The option bytes of a new board: as OBService's image, but not read protected.
        /// </summary>
        static readonly byte[] NEW_BOARD_OB = new byte[] {
            0xFF, 0xAA, 0x00, 0x55,
            0xFF, 0xAA, 0x00, 0x55,
            0xFF, 0xFF, 0x00, 0x00,
            0xFF, 0xFF, 0x00, 0x00,
        };

        static string deviceDir;

        static int Main(string[] args)
        {
            deviceDir = Environment.GetEnvironmentVariable("DFU_DEVICE_DIR")
                ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device");
            Directory.CreateDirectory(deviceDir);

            string alt = null, address = null, download = null, upload = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "-a": alt = args[i + 1]; break;
                    case "-s": address = args[i + 1]; break;
                    case "-D": download = args[i + 1]; break;
                    case "-U": upload = args[i + 1]; break;
                    // Every option is taken as a pair with its value, and any other option is
                    // refused, unlike dfu-util, which also takes options such as -d, -l and -R,
                    // some without a value.
                    default: return Fail($"unknown option {args[i]}");
                }
            }
            if (args.Length % 2 != 0 || (download == null) == (upload == null))
            {
                return Fail("usage: dfu-util -a ALT [-s ADDRESS[:LENGTH][:unprotect:force]] -D FILE | -U FILE");
            }

            try
            {
                var parts = (address ?? "").Split(':');
                var start = address == null ? 0u : uint.Parse(parts[0].Replace("0x", ""), NumberStyles.HexNumber);
                switch (alt)
                {
                    case "0" when download != null:
                        // Only unprotect is looked for here; dfu-util itself refuses unprotect
                        // unless force is also given, because removing read protection erases the
                        // flash.
                        return Flash(download, parts.Contains("unprotect"));
                    case "1" when download != null:
                        return WriteOptionBytes(start, File.ReadAllBytes(download));
                    case "2" when upload != null:
                        return ReadOtp(start, int.Parse(parts[1]), upload);
                    case "2":
                        return WriteOtp(start, File.ReadAllBytes(download));
                    default:
                        return Fail($"alternate setting {alt} does not take this request");
                }
            }
            catch (Exception x)
            {
                return Fail(x.Message);
            }
        }

        static int Fail(string message)
        {
            Console.Error.WriteLine($"dfu-util: {message}");
            return EXIT_ERROR;
        }

        static byte[] Memory(string name, byte[] blank)
        {
            var file = Path.Combine(deviceDir, name);
            return File.Exists(file) ? File.ReadAllBytes(file) : blank;
        }

        static void Keep(string name, byte[] data)
        {
            File.WriteAllBytes(Path.Combine(deviceDir, name), data);
        }

        static bool IsReadProtected()
        {
            return Memory("ob.bin", NEW_BOARD_OB)[RDP_OFFSET] != RDP_NOT_PROTECTED;
        }

        /// <summary>
        /// Reads a DfuSe file (prefix, targets, elements, suffix) and programs its elements into
        /// flash; with unprotect, removes read protection and erases the flash instead.
        /// </summary>
        static int Flash(string file, bool unprotect)
        {
            var data = File.ReadAllBytes(file);
            if (data.Length < 11 || Encoding.ASCII.GetString(data, 0, 5) != "DfuSe")
            {
                return Fail($"{file} is not a DfuSe file");
            }

            if (unprotect)
            {
                Console.WriteLine("Device disconnects, erases flash and resets now");
                var ob = Memory("ob.bin", NEW_BOARD_OB);
                ob[RDP_OFFSET] = RDP_NOT_PROTECTED;
                Keep("ob.bin", ob);
                File.Delete(Path.Combine(deviceDir, "flash.bin"));
                return EXIT_OK;
            }

            if (IsReadProtected())
            {
                Console.Error.WriteLine("dfu-util: the device is read protected");
                return EXIT_READ_PROTECTED;
            }

            // Each download starts from blank flash, so flash.bin loses whatever the new elements
            // do not cover; dfu-util erases only the pages it writes to, and the rest of a board's
            // flash stays as it was.
            var flash = Enumerable.Repeat((byte)0xFF, FLASH_SIZE).ToArray();
            var used = 0;
            var pos = 11;
            int targets = data[10];
            Console.WriteLine($"File contains {targets} DFU images");
            for (int t = 0; t < targets; t++)
            {
                if (Encoding.ASCII.GetString(data, pos, 6) != "Target")
                {
                    return Fail($"no target signature in DFU image {t + 1}");
                }
                var alt = data[pos + 6];
                var size = BitConverter.ToUInt32(data, pos + 266);
                var elements = BitConverter.ToUInt32(data, pos + 270);
                pos += 274;
                Console.WriteLine($"parsing DFU image {t + 1}");
                Console.WriteLine($"image for alternate setting {alt}, ({elements} elements, total size = {size})");

                for (int e = 0; e < elements; e++)
                {
                    var address = BitConverter.ToUInt32(data, pos);
                    var length = (int)BitConverter.ToUInt32(data, pos + 4);
                    pos += 8;
                    Console.WriteLine($"parsing element {e + 1}, address 0x{address:x8}, size {length}");
                    var offset = (long)address - FLASH_ADDRESS;
                    if (offset < 0 || offset + length > FLASH_SIZE || pos + length > data.Length)
                    {
                        return Fail($"element {e + 1} does not fit the flash");
                    }
                    for (int done = 0; done < length; done += 1024)
                    {
                        Console.WriteLine($"Download\t[{done * 100 / length,3}%] {done} bytes");
                    }
                    Array.Copy(data, pos, flash, offset, length);
                    used = (int)Math.Max(used, offset + length);
                    pos += length;
                    Console.WriteLine($"Download\t[100%] {length} bytes");
                }
            }

            Keep("flash.bin", flash.Take(used).ToArray());
            Console.WriteLine("done parsing DfuSe file");
            return EXIT_OK;
        }

        static int ReadOtp(uint address, int length, string file)
        {
            if (IsReadProtected())
            {
                Console.Error.WriteLine("dfu-util: the device is read protected");
                return EXIT_READ_PROTECTED;
            }
            var offset = (long)address - OTP_ADDRESS;
            if (offset < 0 || offset + length > OTP_SIZE)
            {
                return Fail($"0x{address:X8}:{length} is outside the OTP area");
            }
            File.WriteAllBytes(file, Memory("otp.bin", BlankOtp()).Skip((int)offset).Take(length).ToArray());
            Console.WriteLine($"Upload\t[100%] {length} bytes");
            return EXIT_OK;
        }

        /// <summary>
        /// Programs OTP memory: a bit only goes from 1 to 0, and a locked block takes nothing.
        /// </summary>
        static int WriteOtp(uint address, byte[] data)
        {
            var offset = (long)address - OTP_ADDRESS;
            if (offset < 0 || offset + data.Length > OTP_SIZE)
            {
                return Fail($"0x{address:X8} is outside the OTP area");
            }
            var otp = Memory("otp.bin", BlankOtp());
            for (long i = offset; i < Math.Min(offset + data.Length, OTP_LOCK_OFFSET); i++)
            {
                if (otp[OTP_LOCK_OFFSET + i / OTP_BLOCK_SIZE] == OTP_BLOCK_IS_LOCKED)
                {
                    return Fail($"OTP block {i / OTP_BLOCK_SIZE} is locked");
                }
            }
            for (int i = 0; i < data.Length; i++)
            {
                otp[offset + i] &= data[i];
            }
            Keep("otp.bin", otp);
            Console.WriteLine($"Download\t[100%] {data.Length} bytes");
            return EXIT_OK;
        }

        static int WriteOptionBytes(uint address, byte[] data)
        {
            var offset = (long)address - OB_ADDRESS;
            if (offset < 0 || offset + data.Length > OB_SIZE)
            {
                return Fail($"0x{address:X8} is outside the option bytes");
            }
            var ob = Memory("ob.bin", NEW_BOARD_OB);
            // Setting the RDP byte back to 0xAA here leaves flash.bin as it is, unlike an STM32
            // board, where lowering read protection to level 0 erases the flash.
            Array.Copy(data, 0, ob, offset, data.Length);
            Keep("ob.bin", ob);
            Console.WriteLine($"Download\t[100%] {data.Length} bytes");
            return EXIT_OK;
        }

        static byte[] BlankOtp()
        {
            return Enumerable.Repeat((byte)0xFF, OTP_SIZE).ToArray();
        }
    }
}
