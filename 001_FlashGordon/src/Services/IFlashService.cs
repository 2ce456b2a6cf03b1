/*
 * Contract the UI uses to run a programming job, watch IsBusy, and read the board's current valid
 * OTP block; output lines go to the given callback.
 */
using FlashGordon.Models;
using System;
using System.Threading.Tasks;

namespace FlashGordon.Services
{
    public interface IFlashService {

        bool IsBusy { get; }
        Task<FlashResult> Flash(
            string firmware,
            string pcbName,
            string pcbRev,
            long serialOverride,
            System.Action<string> output);

        Task<OTPEntry> ReadOTP(System.Action<string> output);
    }
}
