/*
 * Talks to the web API through one HttpClient per repository: it fetches the PCB names and
 * revisions for a firmware and posts flash log lines. Both calls build the URL from the configured
 * base address, the running assembly's four-part version and an escaped last path segment. Both
 * turn failures into exceptions with fixed messages.
 */
using FlashGordon.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace FlashGordon.Repositories
{
    public class PcbNameRepository: IPcbNameRepository
    {
        private readonly HttpClient _httpClient;

        private readonly string _apiUrl;
        private readonly string _version;

        /// <summary>
        /// The version is read once here and sent in every URL.
        /// </summary>
        public PcbNameRepository(Config config)
        {
            _apiUrl = config.ApiUrl;

            _httpClient = new HttpClient();
            _version = GetBuildVersion();
        }

        public async Task<IEnumerable<PcbNameRevision>> GetPcbNameRevisionsAsync(string firmwareName)
        {
            try
            {
                var apiUrl = new Uri(_apiUrl);
                var url = $"{apiUrl}api/pcbname/{_version}/{Uri.EscapeDataString(firmwareName)}";

                using (var response = await _httpClient.GetAsync(url))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<IEnumerable<PcbNameRevision>>(await response.Content.ReadAsStringAsync());
                    }

                    // A non-success status is not an error here: the caller gets an empty list.
                    return new List<PcbNameRevision>();
                }
            }
            catch(HttpRequestException)
            {
                throw new Exception("Kommunikations fel med Web Api!");
            }
            catch(Exception)
            {
                throw new Exception("Data fel!");
            }
        }

        public async Task<string> PostAsync(string flashOtpLog)
        {
            try
            {
                var apiUrl = new Uri(_apiUrl);
                var version = GetBuildVersion();
                // The log is sent escaped in the URL path with an empty body, trailing newline
                // included.
                var url = $"{apiUrl}api/pcbname/{_version}/{Uri.EscapeDataString(flashOtpLog)}";

                HttpContent content = null;
                using (var response = await _httpClient.PostAsync(url, content))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // On success the body is returned as is; FlashService reads it as the
                        // numeric id of the stored log.
                        return await response.Content.ReadAsStringAsync();
                    }

                    return "Loggning genom web api inte ok";
                }
            }
            catch (Exception)
            {
                throw new Exception("Kommunikations fel med Web Api!");
            }
        }

        /// <summary>
        /// Formats all four parts, e.g. 1.4.0.0.
        /// </summary>
        private string GetBuildVersion()
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
        }
    }
}
