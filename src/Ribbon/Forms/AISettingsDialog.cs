/*
 * A fixed-size modal form that shows the AI provider's endpoint, model and API key, loaded when it
 * is constructed and written back on Save. The constructor builds every control before
 * LoadSettings runs, since loading writes into the text boxes and the status label. Save trims the
 * three fields, passes them to AIConfigService.Save and closes with DialogResult.OK only when
 * saving does not throw; a failure shows its message in the status label and keeps the dialog
 * open. Cancel and Escape close through the Cancel button's DialogResult without saving anything.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using alvivel.ai.Models;
using alvivel.ai.Services;

namespace obdanor.addin.Ribbon.Forms
{
    /// <summary>
    /// Modal dialog that edits what the AI provider needs (endpoint, model, API key) and
    /// saves it through <see cref="AIConfigService"/>.
    /// </summary>
    public class AISettingsDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// These fields are assigned in BuildUI, which the constructor calls first, so they are set
        /// before any handler or LoadSettings reads them.
        /// </summary>
        private TextBox _txtEndpoint = null!;
        private TextBox _txtModel    = null!;
        private TextBox _txtApiKey   = null!;
        private Button  _btnSave     = null!;
        private Button  _btnCancel   = null!;
        private Label   _lblStatus   = null!;

        public AISettingsDialog()
        {
            BuildUI();
            LoadSettings();
        }

        // ── UI ────────────────────────────────────────────────────────────────

        private void BuildUI()
        {
            this.Text = "AI Settings";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Size = new Size(520, 360);
            this.Font = new Font("Segoe UI", 9F);
            this.BackColor = Color.White;

            // Nine rows top to bottom: six 34-pixel rows alternating field label and input, a
            // status row, a spacer that takes the leftover height, and the button row.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 9,
                ColumnCount = 1,
                Padding = new Padding(24,16,24,16),
                BackColor = Color.White
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            for (int i = 0; i<6; i++)
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));  // status
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));  // spacer
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));  // buttons

            // The label and input factories come from ConnectionManagerDialog, so these fields
            // share that dialog's look.
            layout.Controls.Add(ConnectionManagerDialog.MakeFieldLabel("Endpoint (base URL, e.g. http://127.0.0.1:8089)"), 0,0);
            _txtEndpoint = ConnectionManagerDialog.MakeInput();
            layout.Controls.Add(_txtEndpoint, 0,1);

            layout.Controls.Add(ConnectionManagerDialog.MakeFieldLabel("Model"), 0,2);
            _txtModel = ConnectionManagerDialog.MakeInput();
            layout.Controls.Add(_txtModel, 0,3);

            layout.Controls.Add(ConnectionManagerDialog.MakeFieldLabel("API Key"), 0,4);
            _txtApiKey = ConnectionManagerDialog.MakeInput();
            // PasswordChar only masks the key on screen; Text still holds the key in plain form
            // for saving.
            _txtApiKey.PasswordChar = '●';
            layout.Controls.Add(_txtApiKey, 0,5);

            // The status label shows load and save errors in red and is cleared at the start of
            // each Save.
            _lblStatus = new Label
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI",8.5F),
                ForeColor = Color.FromArgb(192,57,43),
                TextAlign = ContentAlignment.MiddleLeft
            };
            layout.Controls.Add(_lblStatus, 0,6);

            // With right-to-left flow the first control added, Cancel, sits at the right edge and
            // Save lands to its left, spaced by Save's right margin of 8.
            var buttonsRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false
            };

            _btnCancel = new Button
            {
                Text = "Cancel",
                Width = 110,
                Height = 38,
                Font = new Font("Segoe UI",9F),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                DialogResult = DialogResult.Cancel
            };
            _btnCancel.FlatAppearance.BorderColor = Color.Gainsboro;

            _btnSave = new Button
            {
                Text = "Save",
                Width = 110,
                Height = 38,
                Font = new Font("Segoe UI",9F,FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(39,174,96),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Margin = new Padding(0,0,8,0)
            };
            _btnSave.FlatAppearance.BorderSize = 0;
            // Save carries no DialogResult, so the form stays open until BtnSave_Click sets OK
            // after a successful save.
            _btnSave.Click += BtnSave_Click;

            buttonsRow.Controls.Add(_btnCancel);
            buttonsRow.Controls.Add(_btnSave);
            layout.Controls.Add(buttonsRow, 0,8);

            // Enter triggers Save and Escape triggers Cancel.
            this.AcceptButton = _btnSave;
            this.CancelButton = _btnCancel;
            this.Controls.Add(layout);
        }

        // ── Load / Save ───────────────────────────────────────────────────────

        private void LoadSettings()
        {
            try
            {
                AIConfiguration cfg = AIConfigService.Load();
                // Null values from the stored configuration are shown as empty boxes; if Load
                // throws, the boxes stay empty and only the status label reports it.
                _txtEndpoint.Text = cfg.Endpoint ?? "";
                _txtModel.Text    = cfg.Model    ?? "";
                _txtApiKey.Text   = cfg.ApiKey   ?? "";
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "Could not load AI settings: " + ex.Message;
            }
        }

        private void BtnSave_Click(object? sender, EventArgs e)
        {
            _lblStatus.Text = string.Empty;

            // A fresh configuration is built from the trimmed text, so a blank box is saved as an
            // empty string, not null.
            var cfg = new AIConfiguration
            {
                Endpoint = _txtEndpoint.Text.Trim(),
                Model    = _txtModel.Text.Trim(),
                ApiKey   = _txtApiKey.Text.Trim()
            };

            try
            {
                AIConfigService.Save(cfg);
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "Save failed: " + ex.Message;
                // Returning here keeps the dialog open with the error shown, so the user can
                // correct the fields and try again.
                return;
            }

            // DialogResult is set to OK before Close, so the caller of ShowDialog sees OK only
            // when saving succeeded.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
