/*
 * Checks the licence file in the data folder before the add-in treats a licence as valid.
 * IsLicenseValid reads the JSON file and then checks, in this order, that a licence is present,
 * that its device id matches ignoring case, that its expiry has not passed in UTC, and that its
 * RSA signature verifies. The first failed check sets the error text and returns false. Any
 * exception while reading, parsing or verifying becomes a false result with its message, so
 * callers never see an exception.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using obdanor.addin.Models;

namespace obdanor.addin.Helpers
{
    public static class LicenseHelper
    {
        /// <summary>
        /// The vendor's RSA public key (XML form) that licence signatures are checked against. This
        /// build holds none, so no signature verifies.
        /// </summary>
        private const string VendorPublicKeyXml = "";

        public static string LicenseFilePath => Path.Combine(DBPathHelper.DataFolder, "license.lic");

        /// <summary>
        /// Reads license.lic (the file LicenseService writes) and checks that it is for this
        /// device, not expired, and signed by the vendor.
        /// </summary>
        public static bool IsLicenseValid(string deviceId, out LicenseInfo info, out string error)
        {
            info = null;
            try
            {
                if (!File.Exists(LicenseFilePath))
                {
                    error = "No license file found.";
                    return false;
                }
                var file = JsonConvert.DeserializeObject<LicenseFile>(File.ReadAllText(LicenseFilePath, Encoding.UTF8));
                if (file?.License == null)
                {
                    error = "The license file holds no license.";
                    return false;
                }
                // info is set before the device, expiry and signature checks, so a caller still
                // gets the parsed licence when one of those checks fails.
                info = file.License;
                if (string.IsNullOrWhiteSpace(deviceId) || !string.Equals(info.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                {
                    error = "The license is for another device.";
                    return false;
                }
                // Expiry is compared with the current UTC time, so a licence whose expiry is
                // earlier than that instant is rejected.
                if (info.Expiry < DateTime.UtcNow)
                {
                    error = $"The license expired on {info.Expiry:yyyy-MM-dd}.";
                    return false;
                }
                if (!VerifySignature(info, file.Signature))
                {
                    error = "The license signature is not valid.";
                    return false;
                }
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = "The license file could not be read: " + ex.Message;
                return false;
            }
        }

        private static bool VerifySignature(LicenseInfo license, string signature)
        {
            if (string.IsNullOrEmpty(VendorPublicKeyXml) || string.IsNullOrWhiteSpace(signature))
                return false;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(VendorPublicKeyXml);
                // The signed bytes are the UTF-8 of the licence object as JsonConvert serializes
                // it again, not the file's own text; the signature is base64, and text that is not
                // valid base64 throws a FormatException that IsLicenseValid's catch reports.
                return rsa.VerifyData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(license)),
                    CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signature));
            }
        }
    }
}
