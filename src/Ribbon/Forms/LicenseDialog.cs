/*
 * Shows the device id and the current licence state, and runs the licence service's actions from
 * buttons: a trial request, redeeming a typed token, a paid extension and a log upload. Each
 * button's async void handler awaits an internal Task method. That method calls LicenseService
 * with the device id read once in the constructor and passes the outcome to ShowResult, which
 * colours the status line and rereads the state. The purchase takes several steps: it creates a
 * checkout, opens the payment page, polls for a token under a cancellation source shared with
 * Cancel and form closing, and then redeems that token.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using obdanor.addin.Helpers;
using obdanor.addin.Models;
using obdanor.addin.Services;

namespace obdanor.addin.Ribbon.Forms
{
    /// <summary>
    /// The License dialog: shows this device's id and licence state, and offers the licence
    /// service's actions (trial request, token redeem, paid extension, log upload). Each action
    /// shows the service's answer in the status line and refreshes the state.
    /// </summary>
    public class LicenseDialog : System.Windows.Forms.Form
    {
        private TextBox _txtDeviceId = null!;
        private Label _lblState = null!;
        private TextBox _txtToken = null!;
        private NumericUpDown _numMonths = null!;
        private Button _btnTrial = null!;
        private Button _btnRedeem = null!;
        private Button _btnBuy = null!;
        private Button _btnCancel = null!;
        private Button _btnSendLog = null!;
        private Label _lblStatus = null!;

        private readonly string _deviceId;
        /// <summary>
        /// Set only while BuyAsync polls for payment and null otherwise; the Cancel button and
        /// OnFormClosing cancel through it.
        /// </summary>
        private CancellationTokenSource? _cts;

        public LicenseDialog()
        {
            // Read once; every service call uses this id.
            _deviceId = LicenseService.GetDeviceId();
            BuildUI();
            RefreshState();
        }

        // ── UI ────────────────────────────────────────────────────────────────

        private void BuildUI()
        {
            this.Text = "License";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Size = new Size(640, 420);
            this.Font = new Font("Segoe UI", 9F);
            this.BackColor = Color.White;

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 8,
                Padding = new Padding(16)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
            // Seven fixed 40-pixel rows hold the fields and buttons; the eighth takes the
            // remaining height for the status text.
            for (int i = 0; i < 7; i++)
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            layout.Controls.Add(MakeFieldLabel("Device ID"), 0, 0);
            // Read-only text, so the id can be copied for support.
            _txtDeviceId = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White, Text = _deviceId };
            layout.Controls.Add(_txtDeviceId, 1, 0);
            layout.SetColumnSpan(_txtDeviceId, 2);

            layout.Controls.Add(MakeFieldLabel("License"), 0, 1);
            _lblState = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            layout.Controls.Add(_lblState, 1, 1);
            layout.SetColumnSpan(_lblState, 2);

            layout.Controls.Add(MakeFieldLabel("Trial"), 0, 2);
            _btnTrial = MakeButton("Request trial licence", BtnTrial_Click);
            layout.Controls.Add(_btnTrial, 2, 2);

            layout.Controls.Add(MakeFieldLabel("Extension token"), 0, 3);
            _txtToken = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
            layout.Controls.Add(_txtToken, 1, 3);
            _btnRedeem = MakeButton("Redeem", BtnRedeem_Click);
            layout.Controls.Add(_btnRedeem, 2, 3);

            layout.Controls.Add(MakeFieldLabel("Months"), 0, 4);
            // Months range from 0 to 36, starting at 12; BuyAsync sends the value as an int.
            _numMonths = new NumericUpDown { Minimum = 0, Maximum = 36, Value = 12, Width = 80 };
            layout.Controls.Add(_numMonths, 1, 4);
            _btnBuy = MakeButton("Buy extension", BtnBuy_Click);
            layout.Controls.Add(_btnBuy, 2, 4);

            // Cancel stays disabled except during payment polling; the null check covers a click
            // when no poll is running.
            _btnCancel = MakeButton("Cancel", (s, e) => _cts?.Cancel());
            _btnCancel.Enabled = false;
            layout.Controls.Add(_btnCancel, 2, 5);

            layout.Controls.Add(MakeFieldLabel("Log"), 0, 6);
            _btnSendLog = MakeButton("Send log", BtnSendLog_Click);
            layout.Controls.Add(_btnSendLog, 2, 6);

            _lblStatus = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(192, 57, 43),
                TextAlign = ContentAlignment.TopLeft
            };
            layout.Controls.Add(_lblStatus, 0, 7);
            layout.SetColumnSpan(_lblStatus, 3);

            this.Controls.Add(layout);
        }

        private static Label MakeFieldLabel(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(44, 62, 80),
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        private static Button MakeButton(string text, EventHandler onClick)
        {
            var button = new Button { Text = text, Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat };
            button.Click += onClick;
            return button;
        }

        // ── State ─────────────────────────────────────────────────────────────

        private void RefreshState()
        {
            // Shows edition and expiry when the licence is valid, otherwise the reason returned in
            // error.
            if (LicenseHelper.IsLicenseValid(_deviceId, out LicenseInfo info, out string error))
                _lblState.Text = $"{info.Edition}, valid until {info.Expiry:yyyy-MM-dd}";
            else
                _lblState.Text = "Not licensed: " + error;
        }

        private void ShowResult(bool success, string? successText, string? error)
        {
            _lblStatus.ForeColor = success ? Color.FromArgb(39, 174, 96) : Color.FromArgb(192, 57, 43);
            // ?? binds tighter than ?:, so the fallback text appears only on failure with no error
            // text. The state is reread after every action.
            _lblStatus.Text = success ? successText : error ?? "The licence service gave no answer.";
            RefreshState();
        }

        // ── Actions ───────────────────────────────────────────────────────────

        internal async Task RequestTrialAsync()
        {
            var (ok, error) = await LicenseService.RequestLicenseAsync(_deviceId);
            ShowResult(ok, "Trial licence installed.", error);
        }

        internal async Task RedeemAsync()
        {
            var (ok, error) = await LicenseService.RedeemTokenAsync(_deviceId, _txtToken.Text);
            ShowResult(ok, "Token redeemed; licence extended.", error);
        }

        internal async Task BuyAsync()
        {
            // The button is disabled for the whole purchase so a second click cannot start another
            // checkout. The outer finally re-enables it on every exit, early returns included.
            _btnBuy.Enabled = false;
            try
            {
                var (ok, url, sessionId, error) = await LicenseService.CreateCheckoutAsync(_deviceId, (int)_numMonths.Value);
                if (!ok) { ShowResult(false, null, error); return; }

                // Process.Start with an address opens it through the shell. If that throws, the
                // address is shown for the user to open, and polling still starts.
                try { Process.Start(url); }
                catch (Exception ex) { _lblStatus.Text = $"Open this address to pay: {url} ({ex.Message})"; }

                string token;
                // A fresh source for each purchase; Cancel is enabled only while the poll runs.
                _cts = new CancellationTokenSource();
                _btnCancel.Enabled = true;
                try
                {
                    // A Progress created on the UI thread posts each report back to that thread,
                    // so the label can be set directly.
                    var progress = new Progress<string>(text => _lblStatus.Text = text);
                    (ok, token, error) = await LicenseService.PollForPaymentTokenAsync(sessionId, progress, _cts.Token);
                }
                finally
                {
                    // Cleared in finally, so a cancelled or failed poll still disables Cancel and
                    // drops the source.
                    _btnCancel.Enabled = false;
                    _cts.Dispose();
                    _cts = null;
                }
                if (!ok) { ShowResult(false, null, error); return; }

                (ok, error) = await LicenseService.RedeemTokenAsync(_deviceId, token);
                // The polled token is redeemed the same way as a typed one, so a completed payment
                // extends the licence in one flow.
                ShowResult(ok, "Payment received; licence extended.", error);
            }
            finally
            {
                _btnBuy.Enabled = true;
            }
        }

        internal async Task SendLogAsync()
        {
            string? logPath = NativeLogger.GetLatestLogPath();
            // Without a log file, the service is not called and the reason is shown as a failure.
            if (string.IsNullOrEmpty(logPath)) { ShowResult(false, null, "There is no log file to send."); return; }
            var (ok, error) = await LicenseService.UploadLogAsync(_deviceId, logPath!);
            ShowResult(ok, "Log sent.", error);
        }

        /// <summary>
        /// Event handlers must return void; each awaits its Task method, so the work resumes on the
        /// UI thread.
        /// </summary>
        private async void BtnTrial_Click(object sender, EventArgs e) => await RequestTrialAsync();
        private async void BtnRedeem_Click(object sender, EventArgs e) => await RedeemAsync();
        private async void BtnBuy_Click(object sender, EventArgs e) => await BuyAsync();
        private async void BtnSendLog_Click(object sender, EventArgs e) => await SendLogAsync();

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing the form stops any payment poll still running.
            _cts?.Cancel();
            base.OnFormClosing(e);
        }
    }
}
