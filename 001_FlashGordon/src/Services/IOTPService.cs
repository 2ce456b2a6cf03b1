/*
 * Contract for building OTP record and lock files as temp files, and the hex address strings where
 * they are written.
 */
namespace FlashGordon.Services
{
    public interface IOTPService {

        string CreateOTPFile(string pcbName, string revName, long existingSerial);

        string CreateOTPLockFile();

        string GetOTPBlockAddress(int idx);

        string GetOTPBlockLockAddress(int idx);
    }
}
