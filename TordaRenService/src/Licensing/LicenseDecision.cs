/*
 * Holds one license check's outcome, which the pipe handler copies field by field into its
 * response; init-only properties fix it after creation.
 */
using System;

namespace TordaRen.Service.Licensing
{
    public sealed class LicenseDecision
    {
        public bool IsAllowed { get; init; }
        public string Reason { get; init; } = string.Empty;
        public string Serial { get; init; } = string.Empty;
        public string RequestedModel { get; init; }
        public string LicensedModel { get; init; } = LicenseModelKind.Standard.ToString();
        public DateTime? ExpiresUtc { get; init; }
        public DateTime CheckedUtc { get; init; }
    }
}
