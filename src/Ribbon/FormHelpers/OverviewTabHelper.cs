/*
 * Plain holders for the control references that the DatabaseManagerViewHelper builders return, so
 * a form can fill labels, enable buttons and add table rows after the view is built. The null!
 * initializers only silence nullable warnings, and each builder that creates one of these sets all
 * of its properties.
 */
using Excel = Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using obdanor.addin.Ribbon;

namespace obdanor.addin.Ribbon.FormHelpers
{
    public class OverviewDetailsControls
    {
        public TableLayoutPanel Grid { get; set; } = null!;
        public Label PathValue { get; set; } = null!;
        public Label CreatedValue { get; set; } = null!;
        public Label StatusValue { get; set; } = null!;
        public Button LinkToCellButton { get; set; } = null!;
        public Button LoadCsvButton { get; set; } = null!;
        public Button LoadCsvTypedButton { get; set; } = null!;
        public Button LoadTxtButton { get; set; } = null!;
        public Button LoadTxtTypedButton { get; set; } = null!;
        public Button LoadXlsxButton { get; set; } = null!;
        public Button LoadXlsxTypedButton { get; set; } = null!;
    }

    public class TablesTabResult
    {
        public TabPage TabPage { get; set; } = null!;
        public TableLayoutPanel TablesGrid { get; set; } = null!;
    }

    public class OverviewCardsControls
    {
        public TableLayoutPanel Grid { get; set; } = null!;
        public Label SizeValue { get; set; } = null!;
        public Label LastModifiedValue { get; set; } = null!;
        public Label ObjectsFoundValue { get; set; } = null!;
    }

    /// <summary>
    /// Controls holds the details layout and its buttons; Cards holds the three summary value
    /// labels.
    /// </summary>
    public class OverviewTabResult
    {
        public TabPage TabPage { get; set; } = null!;
        public OverviewDetailsControls Controls { get; set; } = null!;
        public OverviewCardsControls Cards { get; set; } = null!;
    }
}
