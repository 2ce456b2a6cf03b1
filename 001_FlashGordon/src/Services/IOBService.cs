/*
 * Contract for producing the read-protecting option-byte file and its address string.
 */
namespace FlashGordon.Services
{
    public interface IOBService {

        string CreateOBFileWithRDP();

        string GetOBAddress();
    }
}
