/*
 * Settings the services read: web API base address, a version string, the programming mode and a
 * serial-change flag.
 */
namespace FlashGordon.Models
{
    public class Config {

        public string ApiUrl { get; set; } = string.Empty;

        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// Basic writes no OTP block; Online also posts flash log lines.
        /// </summary>
        public PrgMode Mode { get; set; }

        public bool AllowSerialChange { get; set; }
    }
}
