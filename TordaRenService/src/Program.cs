/*
 * Runs a Windows service whose single hosted worker answers one-line JSON requests over a named
 * pipe and calls the license cache's RefreshRecentAsync every five minutes. The Worker constructor
 * prepares the data folders, the cache and the pipe ACL. ExecuteAsync then runs the pipe server
 * loop and the refresh loop side by side. Each accepted connection gets its own task, which reads
 * one request line, dispatches on its op field, writes one JSON response line and closes the pipe.
 * Every step logs through LogLine, which appends to a shared file under the common application
 * data folder and swallows its own errors.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TordaRen.IPC.DTOs;
using TordaRen.Service.Licensing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;

namespace TordaRen.Service
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Host.CreateDefaultBuilder(args)
                .UseWindowsService(options =>
                {
                    options.ServiceName = "TordaRen";
                })
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddHostedService<Worker>();
                })
                .Build()
                .Run();
        }
    }

    public class Worker : BackgroundService
    {
        /// <summary>
        /// Clients must open this exact name; the full path is \\.\pipe\TordaRen, as the start-up
        /// log line shows.
        /// </summary>
        private const string PipeName = "TordaRen";

        private readonly string _logDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TordaRen", "logs");

        private readonly string _licDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TordaRen", "licenses");

        private readonly string _logFile;

        private readonly LicenseCache _cache;
        private readonly PipeSecurity _pipeSecurity;

        /// <summary>
        /// _logDir and _logFile are set before the cache is built because the cache receives
        /// LogLine as its logging callback.
        /// </summary>
        public Worker()
        {
            Directory.CreateDirectory(_logDir);
            Directory.CreateDirectory(_licDir);
            _logFile = Path.Combine(_logDir, "TordaRen.log");

            _cache = new LicenseCache(LogLine);
            // Pipe ACLs exist on Windows alone; elsewhere CreatePipeServer falls back to a plain pipe.
            if (!OperatingSystem.IsWindows()) return;

            // Pipe ACL: Everyone, Authenticated Users, Administrators, LocalSystem
            _pipeSecurity = new PipeSecurity();
            var everyone = new SecurityIdentifier(
                WellKnownSidType.WorldSid, null);
            var authUsers = new SecurityIdentifier(
                WellKnownSidType.AuthenticatedUserSid, null);
            var admins = new SecurityIdentifier(
                WellKnownSidType.BuiltinAdministratorsSid, null);
            var system = new SecurityIdentifier(
                WellKnownSidType.LocalSystemSid, null);

            // Gives Everyone data read/write, attribute access and the right to create new pipe
            // instances, but not FullControl; Authenticated Users get the same set next.
            _pipeSecurity.AddAccessRule(new PipeAccessRule(
                everyone,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData |
                PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadExtendedAttributes |
                PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes |
                PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions |
                PipeAccessRights.Synchronize,
                System.Security.AccessControl.AccessControlType.Allow));

            _pipeSecurity.AddAccessRule(new PipeAccessRule(
                authUsers,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData |
                PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadExtendedAttributes |
                PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes |
                PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions |
                PipeAccessRights.Synchronize,
                System.Security.AccessControl.AccessControlType.Allow));

            // Only Administrators and LocalSystem receive FullControl over the pipe.
            _pipeSecurity.AddAccessRule(new PipeAccessRule(
                admins, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

            _pipeSecurity.AddAccessRule(new PipeAccessRule(
                system, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        }

        /// <summary>
        /// Both loops watch the same stoppingToken, so WhenAll completes only after shutdown
        /// cancels them both.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            LogLine($"Service started (pid={Environment.ProcessId}, pipe=\\\\.\\pipe\\{PipeName})");

            var serverLoop = ServerLoopAsync(stoppingToken);
            var refreshLoop = RefreshLoopAsync(stoppingToken);
            await Task.WhenAll(serverLoop, refreshLoop).ConfigureAwait(false);
        }

        private async Task RefreshLoopAsync(CancellationToken ct)
        {
            // The first tick comes five minutes after start, not at start-up; cancellation makes
            // WaitForNextTickAsync throw OperationCanceledException, which is caught below.
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
            try
            {
                while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                {
                    // An exception other than cancellation from RefreshRecentAsync leaves this
                    // loop and faults its task.
                    await _cache.RefreshRecentAsync(ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // shutting down
            }
        }

        private async Task ServerLoopAsync(CancellationToken ct)
        {
            LogLine("ServerLoop starting");

            // Exactly one instance waits for a client at a time; a new one is created as soon as
            // the previous one is accepted, so a long-running handler does not block the next
            // connection.
            while (!ct.IsCancellationRequested)
            {
                NamedPipeServerStream? server = null;
                try
                {
                    server = CreatePipeServer();
                    LogLine("Pipe instance created; awaiting client");

                    await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    // Clearing server hands the stream to the handler, so the finally block below
                    // does not dispose a pipe that is still in use.
                    var accepted = server;
                    server = null; // ownership transferred to handler

                    // The handler task is not awaited, so the loop returns at once to create the
                    // next instance; the handler disposes its own stream.
                    _ = Task.Run(() => HandleClientAsync(accepted, ct), ct);
                }
                catch (OperationCanceledException)
                {
                    LogLine("ServerLoop cancellation requested");
                    break;
                }
                catch (Exception ex)
                {
                    LogLine($"ServerLoop error: {ex.GetType().Name}: {ex.Message}");
                    // The 500 ms pause stops repeated creation failures from spinning the loop;
                    // cancellation during the delay is swallowed, and the while condition then
                    // ends the loop.
                    try { await Task.Delay(500, ct).ConfigureAwait(false); } catch { /* ignored */ }
                }
                finally
                {
                    // Still non-null only if creation or the wait failed before ownership passed
                    // to a handler.
                    if (server is not null)
                    {
                        try { server.Dispose(); } catch { /* ignored */ }
                    }
                }
            }

            LogLine("ServerLoop stopped");
        }

        /// <summary>
        /// MaxAllowedServerInstances lets accepted instances held by handlers coexist with the
        /// waiting one. Buffer sizes of 0 leave sizing to the system. If the ACL-aware create
        /// throws, the plain constructor builds the pipe with default security.
        /// </summary>
        private NamedPipeServerStream CreatePipeServer()
        {
            try
            {
                // Create with an explicit ACL so callers running as the
                // interactive user can still connect.
                return NamedPipeServerStreamAcl.Create(
                    PipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    0,
                    0,
                    _pipeSecurity,
                    HandleInheritability.None,
                    (PipeAccessRights)0);
            }
            catch (Exception ex)
            {
                LogLine($"NamedPipeServerStreamAcl.Create failed, falling back: {ex.GetType().Name}: {ex.Message}");
            }

            return new NamedPipeServerStream(
                PipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
        }

        private async Task HandleClientAsync(NamedPipeServerStream server, CancellationToken ct)
        {
            try
            {
                // leaveOpen keeps the pipe alive when the reader and writer are disposed, leaving
                // the finally block as its only owner. UTF8Encoding(false) writes no byte-order
                // mark, so the response starts directly with JSON.
                using (var reader = new StreamReader(server, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true))
                using (var writer = new StreamWriter(server, new UTF8Encoding(false), bufferSize: 1024, leaveOpen: true))
                {
                    // One request per connection: a null, empty or whitespace line closes the pipe
                    // without any response.
                    var line = await reader.ReadLineAsync().ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(line)) return;

                    // Malformed JSON throws and is logged by the catch below; the literal null
                    // yields an empty Request, whose empty op gets UnknownOp.
                    var req = JsonConvert.DeserializeObject<Request>(line) ?? new Request();

                    // Normalizes the op, so " CheckLicense " becomes "checklicense" and reaches
                    // the license branch.
                    var op = (req.op ?? string.Empty).Trim().ToLowerInvariant();
                    Response resp;

                    switch (op)
                    {
                        case "ping":
                        {
                            resp = new Response { ok = true, reason = "pong" };
                            break;
                        }
                        case "check":
                        case "checklicense":
                        {
                            // A missing serial becomes an empty string; the model is passed on as
                            // sent, possibly null.
                            var decision = await _cache.IsAllowedAsync(req.serial ?? string.Empty, req.model, ct).ConfigureAwait(false);
                            resp = new Response
                            {
                                ok = decision.IsAllowed,
                                reason = decision.Reason,
                                serial = decision.Serial,
                                model = decision.RequestedModel,
                                licensedModel = decision.LicensedModel,
                                expiresUtc = decision.ExpiresUtc,
                                checkedUtc = decision.CheckedUtc
                            };
                            break;
                        }
                        default:
                        {
                            resp = new Response { ok = false, reason = "UnknownOp" };
                            break;
                        }
                    }

                    // When expiresUtc is null the O format writes nothing after exp=.
                    LogLine($"REQ op={req.op} serial={req.serial} model={req.model} => ok={resp.ok} reason={resp.reason} exp={resp.expiresUtc:O}");

                    var json = JsonConvert.SerializeObject(resp);
                    await writer.WriteLineAsync(json).ConfigureAwait(false);
                    await writer.FlushAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                LogLine($"Client error: {ex.Message}");
            }
            finally
            {
                try { server.Dispose(); } catch { /* ignored */ }
            }
        }

        /// <summary>
        /// Opens and closes the file for every line, and FileShare.ReadWrite lets concurrent
        /// handlers and outside readers share it. The directory is recreated in case it was
        /// removed, and any failure is swallowed so logging cannot break a request.
        /// </summary>
        private void LogLine(string message)
        {
            var stamp = $"{DateTime.UtcNow:O} [svc] {message}";
            try
            {
                Directory.CreateDirectory(_logDir);
                var bytes = Encoding.UTF8.GetBytes(stamp + Environment.NewLine);
                using (var fs = new FileStream(_logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    fs.Write(bytes, 0, bytes.Length);
            }
            catch { /* swallow logging errors */ }
        }

        /// <summary>
        /// Logs first, then lets the base class cancel stoppingToken and wait for ExecuteAsync to
        /// finish.
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            LogLine("Service stopping");
            await base.StopAsync(cancellationToken);
        }
    }
}
