/*
 * Contract for storing a verified OTP entry together with the firmware it was flashed with.
 */
using FlashGordon.Models;
using System.Threading.Tasks;

namespace FlashGordon.Services
{
    public interface IDataService {

        Task Save(OTPEntry entry, string firmware);
    }
}
