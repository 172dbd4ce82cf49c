/*
 * Builds the ObdaNor ribbon tab from an inline XML string, and the ribbon calls back into the
 * public method named in each button's onAction. The Database Manager and SQL IDE are modeless
 * forms held in fields. Repeated clicks bring the same window forward, and a new form is created
 * only once the old one is disposed. Connections, AI settings and the license open as modal
 * dialogs that are disposed when they close.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExcelDna.Integration.CustomUI;
using obdanor.addin.Ribbon.Forms;

namespace obdanor.addin.Ribbon
{
    /// <summary>
    /// The ObdaNor tab: each button opens one of the add-in's forms; the label shows the add-in's
    /// version.
    /// </summary>
    [ComVisible(true)]
    public class ObdaNorRibbon : ExcelRibbon
    {
        // One SQL IDE is kept for the session: closing it only hides it.
        private SqlIdeForm _sqlIde;
        private DatabaseManagerForm _dbManager;

        public static string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public override string GetCustomUI(string RibbonID)
        {
            // Each onAction value must match a public method name below exactly, since the ribbon
            // calls back by name. The version is concatenated into the label when this XML is
            // built.
            return @"<customUI xmlns='http://schemas.microsoft.com/office/2009/07/customui'>
  <ribbon>
    <tabs>
      <tab id='tabObdaNor' label='ObdaNor'>
        <group id='grpData' label='Data'>
          <button id='btnDbManager' label='Database Manager' size='large' onAction='OnDatabaseManager' />
          <button id='btnSqlIde' label='SQL IDE' size='large' onAction='OnSqlIde' />
          <button id='btnConnections' label='Manage Connections' size='large' onAction='OnManageConnections' />
          <button id='btnAiSettings' label='AI Settings' size='large' onAction='OnAiSettings' />
        </group>
        <group id='grpAbout' label='About'>
          <button id='btnLicense' label='License' size='large' onAction='OnLicense' />
          <labelControl id='lblVersion' label='Version " + Version + @"' />
        </group>
      </tab>
    </tabs>
  </ribbon>
</customUI>";
        }

        public void OnDatabaseManager(IRibbonControl control)
        {
            // IsDisposed catches a form that was closed and disposed, so a fresh one is created
            // instead of calling Show on a disposed form, which would throw.
            if (_dbManager == null || _dbManager.IsDisposed)
                _dbManager = new DatabaseManagerForm();
            _dbManager.Show();
            _dbManager.Activate();
        }

        public void OnSqlIde(IRibbonControl control)
        {
            if (_sqlIde == null || _sqlIde.IsDisposed)
                _sqlIde = new SqlIdeForm();
            _sqlIde.Show();
            _sqlIde.Activate();
        }

        public void OnManageConnections(IRibbonControl control)
        {
            // ShowDialog blocks until the dialog closes, and the using then disposes it, because
            // forms shown modally are not disposed on close.
            using (var dialog = new ConnectionManagerDialog())
                dialog.ShowDialog();
        }

        public void OnLicense(IRibbonControl control)
        {
            using (var dialog = new LicenseDialog())
                dialog.ShowDialog();
        }

        public void OnAiSettings(IRibbonControl control)
        {
            using (var dialog = new AISettingsDialog())
                dialog.ShowDialog();
        }
    }
}
