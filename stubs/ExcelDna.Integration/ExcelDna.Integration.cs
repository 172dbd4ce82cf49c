// Stand-in for Excel-DNA's ExcelDna.Integration (not served here): only the members the add-in
// uses. ExcelDnaUtil's values are set by the host program that loads the add-in.
using System;

namespace ExcelDna.Integration
{
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public bool IsThreadSafe { get; set; }
        public bool IsVolatile { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class ExcelArgumentAttribute : Attribute
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public static class ExcelDnaUtil
    {
        /// <summary>
        /// Excel-DNA exposes these as read-only properties it fills itself; here they are settable
        /// and stay null or zero until something assigns them.
        /// </summary>
        public static string XllPath { get; set; }
        public static IntPtr WindowHandle { get; set; }
        public static object Application { get; set; }
    }

    public sealed class ExcelEmpty
    {
        public static readonly ExcelEmpty Value = new ExcelEmpty();
        private ExcelEmpty() { }
    }

    public sealed class ExcelMissing
    {
        public static readonly ExcelMissing Value = new ExcelMissing();
        private ExcelMissing() { }
    }

    public enum ExcelError
    {
        ExcelErrorNull = 0,
        ExcelErrorDiv0 = 7,
        ExcelErrorValue = 15,
        ExcelErrorRef = 23,
        ExcelErrorName = 29,
        ExcelErrorNum = 36,
        ExcelErrorNA = 42,
    }
}

namespace ExcelDna.Integration.CustomUI
{
    public interface IRibbonControl
    {
        string Id { get; }
    }

    public abstract class ExcelRibbon
    {
        public virtual string GetCustomUI(string RibbonID) => null;
    }
}
