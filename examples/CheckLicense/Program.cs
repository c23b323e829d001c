using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TordaRen.IPC;
using TordaRen.IPC.DTOs;

namespace TordaRen.Examples
{
    /// <summary>
    /// "check SERIAL [MODEL]" asks the service about a sensor's license; any other first argument
    /// is sent as the op. The response is printed as one JSON line.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var op = args.Length > 0 ? args[0] : null;
            var res = op == "check"
                ? await new LicenseClient().CheckAsync(args.Length > 1 ? args[1] : null, args.Length > 2 ? args[2] : null)
                : await new NamedPipeClient().CallAsync(new Request { op = op });
            Console.WriteLine(JsonConvert.SerializeObject(res));
        }
    }
}
