/*
 * Declares the outcome codes of programming steps and the modes that set how much OTP work a job
 * does.
 */
namespace FlashGordon.Services
{

    public enum FlashResult {

        Unknown,
        Ok,
        Timeout,
        /// <summary>
        /// DfuService reports this for dfu-util exit code 74.
        /// </summary>
        ReadProtected,
        Error
    }
}

namespace FlashGordon.Models
{
    public enum PrgMode {

        Basic,
        OTP,
        Online
    }
}
