/*
 * Pairs a PCB name with its revisions, as deserialized from the web API's JSON.
 */
using System.Collections.Generic;

namespace FlashGordon.Models
{
    public class PcbNameRevision {

        public string PcbName { get; set; }
        public IEnumerable<string> PcbRevisions { get; set; }
    }
}
