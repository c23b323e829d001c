using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TordaRen.Service.Licensing
{
    /// <summary>
    /// Keeps what was read from each serial's license file, with the time of that serial's last
    /// check, so later checks do not read the file again until a refresh.
    /// </summary>
    public sealed class LicenseCache
    {
        private static readonly TimeSpan RecentWindow = TimeSpan.FromHours(1);

        private readonly string _licDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TordaRen", "licenses");

        private readonly Action<string> _log;
        private readonly ConcurrentDictionary<string, Entry> _entries = new ConcurrentDictionary<string, Entry>();

        /// <summary>
        /// One serial's file as read: Failure is NoLicense or InvalidLicense when there is no
        /// usable file, and null when License holds its content.
        /// </summary>
        private sealed record Entry(string? Failure, LicenseFile? License, DateTime LastCheckedUtc);

        /// <summary>
        /// Content of &lt;serial&gt;.json; a missing key stays null.
        /// </summary>
        private sealed class LicenseFile
        {
            public string? model { get; set; }
            public DateTime? expiresUtc { get; set; }
        }

        public LicenseCache(Action<string> log)
        {
            _log = log;
        }

        public Task<LicenseDecision> IsAllowedAsync(string serial, string? model, CancellationToken ct)
        {
            var now = DateTime.UtcNow;
            if (string.IsNullOrEmpty(serial) || Path.GetFileName(serial) != serial)
                return Task.FromResult(new LicenseDecision { Reason = "InvalidSerial", Serial = serial, RequestedModel = model, CheckedUtc = now });

            var entry = _entries.AddOrUpdate(serial,
                s => Read(s, now),
                (_, kept) => kept with { LastCheckedUtc = now });

            var license = entry.License;
            var licensedModel = license?.model ?? LicenseModelKind.Standard.ToString();
            var reason = entry.Failure
                ?? (license!.expiresUtc < now ? "Expired"
                : !string.IsNullOrEmpty(model) && !string.Equals(model, licensedModel, StringComparison.OrdinalIgnoreCase) ? "ModelMismatch"
                : "Licensed");

            var decision = new LicenseDecision
            {
                IsAllowed = reason == "Licensed",
                Reason = reason,
                Serial = serial,
                RequestedModel = model,
                LicensedModel = licensedModel,
                ExpiresUtc = license?.expiresUtc,
                CheckedUtc = now
            };
            ApplyToSensors(serial, decision.IsAllowed);
            return Task.FromResult(decision);
        }

        /// <summary>
        /// Enables or disables every present sensor whose instance id ends with the serial
        /// (USB\VID_0661&amp;PID_4400\&lt;serial&gt;).
        /// </summary>
        private void ApplyToSensors(string serial, bool allowed)
        {
            foreach (var id in DeviceControl.FindSensors())
            {
                if (!id.EndsWith("\\" + serial, StringComparison.OrdinalIgnoreCase))
                    continue;
                var done = allowed ? DeviceControl.EnableDevice(id) : DeviceControl.DisableDevice(id);
                _log($"Sensor {id} {(allowed ? "enable" : "disable")}: {(done ? "done" : "failed")}");
            }
        }

        /// <summary>
        /// Re-reads the file of every serial checked within the last hour and forgets the others.
        /// </summary>
        public Task RefreshRecentAsync(CancellationToken ct)
        {
            var cutoff = DateTime.UtcNow - RecentWindow;
            var refreshed = 0;
            foreach (var pair in _entries)
            {
                ct.ThrowIfCancellationRequested();
                if (pair.Value.LastCheckedUtc < cutoff)
                {
                    // Removes only the value seen here, so a check that just came in is kept.
                    _entries.TryRemove(pair);
                    continue;
                }

                var fresh = Read(pair.Key, pair.Value.LastCheckedUtc);
                _entries.AddOrUpdate(pair.Key, fresh, (_, kept) => fresh with { LastCheckedUtc = kept.LastCheckedUtc });
                refreshed++;
            }

            _log($"License cache refreshed {refreshed} serial(s)");
            return Task.CompletedTask;
        }

        private Entry Read(string serial, DateTime checkedUtc)
        {
            var path = Path.Combine(_licDir, serial + ".json");
            if (!File.Exists(path))
                return new Entry("NoLicense", null, checkedUtc);

            try
            {
                // Times without an offset are taken as UTC, as the key's name says.
                var license = JsonConvert.DeserializeObject<LicenseFile>(File.ReadAllText(path),
                    new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Utc });
                if (license is null)
                    throw new JsonException("License file holds no object");
                return new Entry(null, license, checkedUtc);
            }
            catch (Exception ex)
            {
                _log($"License file {path} invalid: {ex.GetType().Name}: {ex.Message}");
                return new Entry("InvalidLicense", null, checkedUtc);
            }
        }
    }
}
