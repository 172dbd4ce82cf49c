// Stand-in for Excel-DNA's ExcelDna.IntelliSense (not served here): there is no Excel UI to show
// function tips in, so Install and Uninstall have nothing to do.
namespace ExcelDna.IntelliSense
{
    public static class IntelliSenseServer
    {
        public static void Install() { }

        public static void Uninstall() { }
    }
}
