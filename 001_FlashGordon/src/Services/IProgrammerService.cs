/*
 * Contract for device programming: flashing firmware, reading OTP memory, and writing OTP or
 * option-byte files to an address given as a string. Each operation streams tool output to the
 * callback.
 */
using FlashGordon.Models;
using System.Threading.Tasks;

namespace FlashGordon.Services
{
    public interface IProgrammerService {


        Task<FlashResult> Flash(string filePath, System.Action<string> outputString);

        Task<FlashResult> WriteOTP(string otpFile, string address, System.Action<string> outputString);

        Task<OTPMemory> ReadOTPMemory(System.Action<string> outputString);

        Task<FlashResult> WriteOB(string obFile, string address, System.Action<string> output);
    }
}
