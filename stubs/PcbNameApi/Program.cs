// Stand-in for the web API that FlashGordon uses in Online mode, a server that can't be had here.
// It lists the PCB names and revisions for a firmware from pcbnames.json beside this program and
// appends each posted flash log as a line to flashlog.csv beside it, answering the line's number.
// Start: mono PcbNameApi.exe [prefix], the prefix by default http://localhost:5000/.
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace PcbNameApi
{
    class Program
    {
        const string DEFAULT_PREFIX = "http://localhost:5000/";
        const string ROUTE = "api/pcbname/";

        static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : DEFAULT_PREFIX;
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var pcbNames = JObject.Parse(File.ReadAllText(Path.Combine(dir, "pcbnames.json")));
            var flashLog = Path.Combine(dir, "flashlog.csv");
            var route = new Uri(new Uri(prefix), ROUTE).AbsolutePath;

            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine($"Listening on {prefix}");

            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                var status = 404;
                var answer = "";
                try
                {
                    // {route}{version}/{firmware file name or flash log}, the last part URL-escaped
                    var rest = request.RawUrl.StartsWith(route) ? request.RawUrl.Substring(route.Length) : "";
                    var slash = rest.IndexOf('/');
                    if (slash > 0 && slash < rest.Length - 1)
                    {
                        var item = Uri.UnescapeDataString(rest.Substring(slash + 1));
                        if (request.HttpMethod == "GET")
                        {
                            status = 200;
                            answer = (pcbNames[item] ?? new JArray()).ToString();
                        }
                        else if (request.HttpMethod == "POST")
                        {
                            File.AppendAllText(flashLog, item.TrimEnd('\r', '\n') + Environment.NewLine);
                            status = 200;
                            answer = File.ReadLines(flashLog).Count().ToString();
                        }
                    }

                    Console.WriteLine($"{request.HttpMethod} {request.RawUrl} {status}");
                    var body = Encoding.UTF8.GetBytes(answer);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = status == 200 && request.HttpMethod == "GET" ? "application/json" : "text/plain";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (Exception x)
                {
                    // A client that went away, or a request the listener already answered itself.
                    Console.WriteLine($"{request.HttpMethod} {request.RawUrl} failed: {x.Message}");
                }
            }
        }
    }
}
