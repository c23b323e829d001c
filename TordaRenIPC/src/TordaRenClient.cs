/*
 * Sends one license check over a local named pipe and returns a Response in every case.
 * LicenseClient builds a check Request and passes it to NamedPipeClient, which connects, writes
 * the request as one JSON line and reads one JSON line back. Each failure becomes a Response with
 * ok false and a reason.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using TordaRen.IPC.DTOs;
using Newtonsoft.Json;

namespace TordaRen.IPC
{
    public class LicenseClient
    {
        public async Task<Response> CheckAsync(string serial, string model, int timeoutMs = 1000)
        {
            var req = new Request { op = "check", serial = serial, model = model };
            var client = new NamedPipeClient();
            var res = await client.CallAsync(req, timeoutMs).ConfigureAwait(false);
            // CallAsync already turns its failures into responses, so this fallback is only
            // reached if it returns null.
            return res ?? new Response { ok = false, reason = "PipeError" };
        }
    }

    public class NamedPipeClient
    {
        private const string PipeName = "TordaRen";

        public async Task<Response> CallAsync(Request req, int timeoutMs = 1000)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    // ConnectAsync throws if no server accepts within timeoutMs, and the catch
                    // below reports that as PipeError.
                    await client.ConnectAsync(timeoutMs).ConfigureAwait(false);
                    // leaveOpen stops each wrapper from closing the pipe when it is disposed,
                    // leaving that to the outer using.
                    using (var writer = new StreamWriter(client, new UTF8Encoding(false), 1024, leaveOpen: true))
                    using (var reader = new StreamReader(client, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true))
                    {
                        var json = JsonConvert.SerializeObject(req);
                        await writer.WriteLineAsync(json).ConfigureAwait(false);
                        // Flushing sends the line to the server before the read starts, so the
                        // request does not wait in the writer's buffer while the reply is awaited.
                        await writer.FlushAsync().ConfigureAwait(false);

                        var respLine = await reader.ReadLineAsync().ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(respLine))
                            return new Response { ok = false, reason = "EmptyResponse" };

                        var res = JsonConvert.DeserializeObject<Response>(respLine);
                        return res ?? new Response { ok = false, reason = "InvalidJson" };
                    }
                }
            }
            catch (Exception)
            {
                return new Response { ok = false, reason = "PipeError" };
            }
        }
    }
}
