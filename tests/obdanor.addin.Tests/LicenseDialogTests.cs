/*
 * Tests the License dialog by awaiting the Task methods behind its buttons, with no licence file
 * present and no licence server reachable. Each network test first calls LicenseService itself to
 * get the expected error, then checks that the dialog shows the same text. NewDialog puts back the
 * test thread's synchronization context after construction, and every await below depends on that.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using obdanor.addin.Helpers;
using obdanor.addin.Ribbon.Forms;
using obdanor.addin.Services;
using Xunit;

namespace obdanor.addin.Tests
{
    /// <summary>
    /// The License dialog's actions, run through the Task methods its buttons await. The licence
    /// server cannot be reached here, so each network action shows the service's own error.
    /// </summary>
    public class LicenseDialogTests
    {
        private static T Field<T>(LicenseDialog d, string name) => Behind.Field<T>(d, name);
        /// <summary>
        /// The handler is called by name, and its result is cast to Task so the test can await it.
        /// </summary>
        private static Task Run(LicenseDialog d, string method) => (Task)Behind.Call(d, method);
        private static string Status(LicenseDialog d) => Field<Label>(d, "_lblStatus").Text;

        // Mono's WinForms puts its own SynchronizationContext on the thread that makes a control;
        // with no message loop running here, awaits would wait on it for ever, so the test's is put back.
        private static LicenseDialog NewDialog()
        {
            // Saved before construction and restored right after, since making the controls
            // replaces it.
            var context = SynchronizationContext.Current;
            var d = new LicenseDialog();
            SynchronizationContext.SetSynchronizationContext(context);
            return d;
        }

        [Fact]
        public void ShowsTheDeviceIdAndWhyNoLicenceIsValid()
        {
            AddIn.Open();
            // The test needs no licence file on disk; the dialog's state text depends on it.
            Assert.False(System.IO.File.Exists(LicenseHelper.LicenseFilePath));
            using (var d = NewDialog())
            {
                Assert.Equal(LicenseService.GetDeviceId(), Field<TextBox>(d, "_txtDeviceId").Text);
                Assert.Equal("Not licensed: No license file found.", Field<Label>(d, "_lblState").Text);
            }
        }

        [Fact]
        public async Task EmptyTokenAndZeroMonthsGetTheServiceInputChecks()
        {
            AddIn.Open();
            using (var d = NewDialog())
            {
                // A token of only spaces counts as empty and is rejected before any request.
                Field<TextBox>(d, "_txtToken").Text = "  ";
                await Run(d, "RedeemAsync");
                Assert.Equal("Please enter an extension token.", Status(d));

                // Zero months is rejected, and the Buy button is enabled again afterwards.
                Field<NumericUpDown>(d, "_numMonths").Value = 0;
                await Run(d, "BuyAsync");
                Assert.Equal("Please select a valid number of months.", Status(d));
                Assert.True(Field<Button>(d, "_btnBuy").Enabled);
            }
        }

        [Fact]
        public async Task NetworkActionsShowTheServiceConnectionError()
        {
            AddIn.Open();
            string deviceId = LicenseService.GetDeviceId();
            using (var d = NewDialog())
            {
                // The service's own failure text is the expected status for the dialog's trial
                // request.
                var trial = await LicenseService.RequestLicenseAsync(deviceId);
                Assert.False(trial.success);
                await Run(d, "RequestTrialAsync");
                Assert.Equal(trial.error, Status(d));

                Field<TextBox>(d, "_txtToken").Text = "TOKEN-123";
                var redeem = await LicenseService.RedeemTokenAsync(deviceId, "TOKEN-123");
                Assert.False(redeem.success);
                await Run(d, "RedeemAsync");
                Assert.Equal(redeem.error, Status(d));

                Field<NumericUpDown>(d, "_numMonths").Value = 3;
                var checkout = await LicenseService.CreateCheckoutAsync(deviceId, 3);
                Assert.False(checkout.success);
                await Run(d, "BuyAsync");
                Assert.Equal(checkout.error, Status(d));

                // The exact text is not fixed, so it is enough that the status is neither empty
                // nor one of the two known non-error messages.
                await Run(d, "SendLogAsync");
                Assert.False(string.IsNullOrEmpty(Status(d)));
                Assert.NotEqual("Log sent.", Status(d));
                Assert.NotEqual("There is no log file to send.", Status(d));

                // After all the failed actions, the licence state is still unlicensed.
                Assert.Equal("Not licensed: No license file found.", Field<Label>(d, "_lblState").Text);
            }
        }
    }
}
