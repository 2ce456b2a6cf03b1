/*
 * Runs the PCB name repository, built by BootStrapper in online mode, against a web API process
 * started on a free local port. StartApi launches the process and waits for its first output line.
 * The tests then list names for a firmware, post a flash log line, and check the error when no
 * server answers. Dispose kills the process if one was started.
 */
using FlashGordon.Models;
using FlashGordon.Repositories;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Unity;
using Xunit;

namespace FlashGordon.Tests
{
    /// <summary>
    /// PcbNameRepository as BootStrapper makes it, against the web API stand-in on a free port.
    /// </summary>
    public class PcbNameRepositoryTests : IDisposable
    {
        readonly string apiDir = AppDomain.CurrentDomain.BaseDirectory;
        Process api;

        public void Dispose()
        {
            if (api != null)
            {
                api.Kill();
                api.Dispose();
            }
        }

        static string FreePrefix()
        {
            // Binding port 0 lets the system pick a free port, which is read back and released for
            // the API to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return $"http://localhost:{port}/";
        }

        static IPcbNameRepository Repository(string apiUrl)
        {
            var container = new UnityContainer();
            BootStrapper.Configure(container, new Config { Mode = PrgMode.Online, ApiUrl = apiUrl });
            return container.Resolve<IPcbNameRepository>();
        }

        IPcbNameRepository StartApi()
        {
            var prefix = FreePrefix();
            api = Process.Start(new ProcessStartInfo(Path.Combine(apiDir, "PcbNameApi.exe"), prefix)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Waiting for the Listening line keeps the first request from reaching the port before
            // the server is up.
            Assert.StartsWith("Listening", api.StandardOutput.ReadLine());
            return Repository(prefix);
        }

        [Fact]
        public async Task ListsThePcbNamesOfAFirmware()
        {
            var repository = StartApi();

            var names = (await repository.GetPcbNameRevisionsAsync("DHP_Main_1.4.dfu")).ToList();
            Assert.Equal(new[] { "DHP10", "DHP12" }, names.Select(x => x.PcbName));
            // The first name's revisions, in order.
            Assert.Equal(new[] { "A", "B2" }, names[0].PcbRevisions);

            // An unknown firmware gives an empty list, not an error.
            Assert.Empty(await repository.GetPcbNameRevisionsAsync("Unknown_1.0.dfu"));
        }

        [Fact]
        public async Task PostsAFlashLogAndGetsItsId()
        {
            var repository = StartApi();
            // Fields are separated by semicolons; the trailing newline is trimmed before comparing
            // with the file.
            var log = $"{DateTime.Now.ToFileTime()};DHP10;B2;3;DHP_Main_1.4;{DateTime.Now:yyyy-MM-dd HH:mm:ss};{Environment.NewLine}";

            var id = await repository.PostAsync(log);

            var lines = File.ReadAllLines(Path.Combine(apiDir, "flashlog.csv"));
            // The returned id must equal the number of lines in the API's CSV after the post, and
            // the last line must be this log.
            Assert.Equal(lines.Length.ToString(), id);
            Assert.Equal(log.TrimEnd(), lines.Last());
        }

        [Fact]
        public async Task NoServerIsACommunicationError()
        {
            // A free port with nothing listening.
            var repository = Repository(FreePrefix());

            // Both calls must throw a plain Exception with the same message.
            var list = await Assert.ThrowsAsync<Exception>(() => repository.GetPcbNameRevisionsAsync("DHP_Main_1.4.dfu"));
            Assert.Equal("Kommunikations fel med Web Api!", list.Message);
            var post = await Assert.ThrowsAsync<Exception>(() => repository.PostAsync("1;A;B;0;DHP;2026-01-01 00:00:00;"));
            Assert.Equal("Kommunikations fel med Web Api!", post.Message);
        }
    }
}
