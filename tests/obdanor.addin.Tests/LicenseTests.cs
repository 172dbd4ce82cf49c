/*
 * Tests for the licence guard: a guarded worksheet function with no licence file, licence files
 * that are refused, the expiry gate on `License.RunIfValid`, and the input checks in
 * `LicenseService`. `Refusal` writes a licence file to `LicenseHelper.LicenseFilePath`, validates
 * it against this machine's device id, and deletes it again. That keeps the path empty, which
 * `GuardedFunctionAsksForTheLicenseWithoutALicenceFile` asserts before it calls anything.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using obdanor.addin.Helpers;
using obdanor.addin.Models;
using obdanor.addin.Services;
using Xunit;

namespace obdanor.addin.Tests
{
    /// <summary>
    /// The licence guard and its refusals. No case makes a licence pass: this build holds no
    /// vendor key.
    /// </summary>
    public class LicenseTests
    {
        [Fact]
        public void GuardedFunctionAsksForTheLicenseWithoutALicenceFile()
        {
            // The add-in is opened first, so the guarded functions below run in a loaded add-in.
            AddIn.Open();
            // Precondition for the case: no licence file may be on disk, so the refusal must come
            // from its absence.
            Assert.False(File.Exists(LicenseHelper.LicenseFilePath));
            // Both guarded functions refuse before touching their arguments, so the connection,
            // table and file here need not exist. Each message is pinned exactly, and the two
            // differ in case.
            Assert.Equal("Please check the license", DataExecuteUDF.DS_LoadCSV("duckdb://none", "t", "/nonexistent.csv"));
            Assert.Equal("PLEASE CHECK THE LICENSE", DataExecuteUDF.DS_DeleteTable("duckdb://none", "t"));
        }

        /// <summary>
        /// Writes a licence with the given device, expiry and signature, and always `PRO` as the
        /// edition. It asserts that `IsLicenseValid` rejects it for this machine's device id and
        /// returns the error text. The `finally` deletes the file even when the assert fails, so
        /// later cases again start with no licence file.
        /// </summary>
        private static string Refusal(string deviceId, DateTime expiry, string signature)
        {
            var file = new LicenseFile
            {
                License = new LicenseInfo { DeviceId = deviceId, Expiry = expiry, Edition = "PRO" },
                Signature = signature
            };
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseHelper.LicenseFilePath));
            File.WriteAllText(LicenseHelper.LicenseFilePath, JsonConvert.SerializeObject(file));
            try
            {
                // The first out value is discarded; only the refusal text is returned.
                Assert.False(LicenseHelper.IsLicenseValid(LicenseService.GetDeviceId(), out _, out string error));
                return error;
            }
            finally
            {
                File.Delete(LicenseHelper.LicenseFilePath);
            }
        }

        [Fact]
        public void LicenseHelperRefusesAnotherDeviceAnExpiredLicenceAndABadSignature()
        {
            string me = LicenseService.GetDeviceId();
            DateTime nextYear = DateTime.UtcNow.AddYears(1);

            // The device id is the only field aimed at a refusal here; the expected message names
            // the device mismatch.
            Assert.Equal("The license is for another device.", Refusal("ANOTHER-DEVICE", nextYear, "AAAA"));
            // Only the start is checked, because the message goes on with the expiry date. Here
            // that is yesterday, in UTC.
            Assert.StartsWith("The license expired on ", Refusal(me, DateTime.UtcNow.AddDays(-1), "AAAA"));

            // Signed, but with a key that is not the vendor's.
            string signature;
            // A fresh 2048-bit key, unrelated to whatever key the helper verifies with. It signs
            // the UTF-8 JSON of a licence for this device expiring next year, so neither the
            // device nor the expiry refusal applies.
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                var info = new LicenseInfo { DeviceId = me, Expiry = nextYear, Edition = "PRO" };
                signature = Convert.ToBase64String(rsa.SignData(
                    Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(info)), CryptoConfig.MapNameToOID("SHA256")));
            }
            Assert.Equal("The license signature is not valid.", Refusal(me, nextYear, signature));
        }

        [Fact]
        public void RunIfValidThrowsOnceExpired()
        {
            // This case relies on `License.IsExpired` already being true; otherwise `RunIfValid`
            // would be expected to run the action.
            Assert.True(License.IsExpired);
            bool ran = false;
            // `ran` stays false only if `RunIfValid` throws before invoking the delegate.
            Assert.Throws<InvalidOperationException>(() => License.RunIfValid(() => ran = true));
            Assert.False(ran);
        }

        [Fact]
        public async Task LicenseServiceChecksItsInputBeforeAnyRequest()
        {
            string me = LicenseService.GetDeviceId();
            // The device id is real, so only the token is at fault: a whitespace-only token is
            // refused like an empty one.
            Assert.Equal((false, "Please enter an extension token."), await LicenseService.RedeemTokenAsync(me, " "));

            // Zero months gets an error result rather than an exception.
            var checkout = await LicenseService.CreateCheckoutAsync(me, 0);
            Assert.False(checkout.success);
            Assert.Equal("Please select a valid number of months.", checkout.error);

            // An empty session id is refused; the null second argument and a token that can't be
            // cancelled don't change that.
            var poll = await LicenseService.PollForPaymentTokenAsync("", null, CancellationToken.None);
            Assert.False(poll.success);
            Assert.Equal("Missing payment session id.", poll.error);
        }
    }
}
