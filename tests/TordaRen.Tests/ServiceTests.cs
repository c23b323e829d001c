/*
 * Tests drive the license check two ways: through a Worker started in-process and reached over the
 * named pipe by the client library, and directly through LicenseCache with no Worker running. A
 * shared base class writes license files for freshly made serials into the folder LicenseCache
 * reads and deletes them afterwards. Because every serial is new, no test finds a cache entry or
 * file left by another test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TordaRen.IPC;
using TordaRen.IPC.DTOs;
using TordaRen.Service;
using TordaRen.Service.Licensing;
using Xunit;

// Every test uses the one fixed pipe name or the shared license folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TordaRen.Tests
{
    /// <summary>
    /// Writes license files into the folder the service reads, each for a new serial, and removes
    /// them when the test ends.
    /// </summary>
    public abstract class LicenseFilesTest : IDisposable
    {
        /// <summary>
        /// Must match the folder LicenseCache builds; otherwise the files written here are never
        /// read and every check ends as NoLicense.
        /// </summary>
        private static readonly string LicDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TordaRen", "licenses");

        private readonly List<string> _files = new List<string>();

        /// <summary>
        /// The "N" format has no separators, so the serial passes LicenseCache's
        /// Path.GetFileName(serial) == serial test.
        /// </summary>
        protected string NewSerial() => "T" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Remembers each path for Dispose and returns the serial so the call can be used inline.
        /// </summary>
        protected string WriteLicense(string serial, string json)
        {
            Directory.CreateDirectory(LicDir);
            var path = Path.Combine(LicDir, serial + ".json");
            File.WriteAllText(path, json);
            _files.Add(path);
            return serial;
        }

        public void Dispose()
        {
            foreach (var path in _files) File.Delete(path);
        }
    }

    /// <summary>
    /// The Worker started in-process, asked over the real pipe through the client library.
    /// </summary>
    public sealed class ServiceTests : LicenseFilesTest, IAsyncLifetime
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test starts and stops its own Worker.
        /// </summary>
        private readonly Worker _worker = new Worker();

        public async Task InitializeAsync()
        {
            await _worker.StartAsync(CancellationToken.None);
            // The pipe opens on a pool thread after StartAsync returns: wait for a first answer.
            await new NamedPipeClient().CallAsync(new Request { op = "ping" }, 10000);
        }

        public Task DisposeAsync() => _worker.StopAsync(CancellationToken.None);

        [Theory]
        [InlineData("ping", true, "pong")]
        [InlineData("reboot", false, "UnknownOp")]
        public async Task OpsAreAnswered(string op, bool ok, string reason)
        {
            // "reboot" is an op the service does not handle, so the expected reason is UnknownOp.
            var res = await new NamedPipeClient().CallAsync(new Request { op = op });
            Assert.Equal(ok, res.ok);
            Assert.Equal(reason, res.reason);
        }

        [Fact]
        public async Task CheckGrantsLicensedSerial()
        {
            // The file says "Pro" and the request says "pro"; LicenseCache compares them with
            // OrdinalIgnoreCase, so this is Licensed and licensedModel keeps the file's casing.
            var serial = WriteLicense(NewSerial(), "{\"model\":\"Pro\",\"expiresUtc\":\"2099-06-30T00:00:00Z\"}");

            var res = await new LicenseClient().CheckAsync(serial, "pro");

            Assert.True(res.ok);
            Assert.Equal("Licensed", res.reason);
            Assert.Equal(serial, res.serial);
            Assert.Equal("Pro", res.licensedModel);
            // Compared in UTC so the DateTimeKind the value arrives with does not matter.
            Assert.Equal(new DateTime(2099, 6, 30, 0, 0, 0, DateTimeKind.Utc), res.expiresUtc?.ToUniversalTime());
        }

        /// <summary>
        /// Cases traced through IsAllowedAsync: no file gives NoLicense; a 2020 expiry is earlier
        /// than now, so Expired; "{}" has no model, so Standard is compared with "Pro" and gives
        /// ModelMismatch; "not json" makes deserialising throw, so InvalidLicense; an empty serial
        /// is rejected before any file is read.
        /// </summary>
        [Theory]
        [InlineData(null, null, "NoLicense")]
        [InlineData("{\"expiresUtc\":\"2020-01-01T00:00:00Z\"}", null, "Expired")]
        [InlineData("{}", "Pro", "ModelMismatch")]
        [InlineData("not json", null, "InvalidLicense")]
        [InlineData(null, null, "InvalidSerial")]
        public async Task CheckRefuses(string license, string model, string reason)
        {
            // The InvalidSerial case passes null as its license, so no file named ".json" is
            // written.
            var serial = reason == "InvalidSerial" ? "" : NewSerial();
            if (license != null) WriteLicense(serial, license);

            var res = await new LicenseClient().CheckAsync(serial, model);

            Assert.False(res.ok);
            Assert.Equal(reason, res.reason);
        }
    }

    /// <summary>
    /// No Worker runs here: the client alone, and LicenseCache used directly.
    /// </summary>
    public sealed class WithoutServiceTests : LicenseFilesTest
    {
        [Fact]
        public async Task ClientWithoutServiceGetsPipeError()
        {
            // With no Worker listening, the client's call fails and the test expects the reason
            // PipeError.
            var res = await new LicenseClient().CheckAsync(NewSerial(), null);
            Assert.False(res.ok);
            Assert.Equal("PipeError", res.reason);
        }

        [Fact]
        public async Task NewLicenseIsSeenOnlyAfterRefresh()
        {
            var cache = new LicenseCache(_ => { });
            var serial = NewSerial();
            Assert.Equal("NoLicense", (await cache.IsAllowedAsync(serial, null, default)).Reason);

            WriteLicense(serial, "{}");
            // The file now exists, but AddOrUpdate keeps the cached NoLicense entry and only moves
            // LastCheckedUtc forward.
            Assert.Equal("NoLicense", (await cache.IsAllowedAsync(serial, null, default)).Reason);

            // The serial was checked within the last hour, so the refresh re-reads its file. In
            // "{}" the model is null and becomes Standard; the expiry is null, and null < now is
            // false, so the license does not expire.
            await cache.RefreshRecentAsync(default);
            var decision = await cache.IsAllowedAsync(serial, "standard", default);
            Assert.True(decision.IsAllowed);
            Assert.Equal("Standard", decision.LicensedModel);
            Assert.Null(decision.ExpiresUtc);
        }

        [Fact]
        public async Task DecisionsReachSensorsThroughSetupApi()
        {
            var devices = Environment.GetEnvironmentVariable("SETUPAPI_DEVICES");
            Assert.False(string.IsNullOrEmpty(devices), "Run with the setupapi stand-in as the README says.");
            var licensed = WriteLicense(NewSerial(), "{}");
            var expired = WriteLicense(NewSerial(), "{\"expiresUtc\":\"2020-01-01T00:00:00Z\"}");
            // One line per device: a state, then an instance id. The test expects the checks below
            // to change only the state of the licensed and expired sensors.
            File.WriteAllLines(devices, new[]
            {
                $"disabled USB\\VID_0661&PID_4400\\{licensed}",
                $"enabled USB\\VID_0661&PID_4400\\{expired}",
                $"enabled USB\\VID_1234&PID_0001\\{expired}"
            });
            try
            {
                var cache = new LicenseCache(_ => { });
                await cache.IsAllowedAsync(licensed, null, default);
                await cache.IsAllowedAsync(expired, null, default);

                Assert.Equal(new[]
                {
                    $"enabled USB\\VID_0661&PID_4400\\{licensed}",
                    $"disabled USB\\VID_0661&PID_4400\\{expired}",
                    $"enabled USB\\VID_1234&PID_0001\\{expired}"
                }, File.ReadAllLines(devices));
            }
            finally
            {
                // Deleted in finally, so a failed assertion does not leave the device list behind
                // for the next run.
                File.Delete(devices);
            }
        }
    }
}
