/*
 * Contract for fetching PCB names and revisions for a firmware file and for posting flash log
 * lines to the web API.
 */
using FlashGordon.Models;
using System.Threading.Tasks;

namespace FlashGordon.Repositories
{
    public interface IPcbNameRepository
    {
        Task<System.Collections.Generic.IEnumerable<PcbNameRevision>> GetPcbNameRevisionsAsync(string productFileName);

        Task<string> PostAsync(string log);
    }
}
