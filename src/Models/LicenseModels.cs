/*
 * Data shapes for license and trial state: an activation response bound to JSON keys by Newtonsoft
 * attributes, a license with the same three fields plus a signature string, and an internal record
 * of first and last run times per device.
 */
using Newtonsoft.Json;
using System;

namespace obdanor.addin.Models
{
    public class LicenseActivationResponse
    {
        /// <summary>
        /// The attributes fix the JSON keys as lowercase names, whatever the C# property names are.
        /// </summary>
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }
        [JsonProperty("expiry")]
        public DateTime Expiry { get; set; }
        [JsonProperty("edition")]
        public string Edition { get; set; }
    }

    public class LicenseInfo
    {
        public string DeviceId { get; set; }
        public DateTime Expiry { get; set; }
        public string Edition { get; set; }
    }

    public class LicenseFile
    {
        public LicenseInfo License { get; set; }
        public string Signature { get; set; }
    }

    internal class TrialInfo
    {
        public string DeviceId { get; set; }
        public DateTime FirstRunUtc { get; set; }
        public DateTime LastRunUtc { get; set; }
    }
}
