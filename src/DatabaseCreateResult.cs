/*
 * Holds a database reference string together with a native handler pointer in two settable
 * properties.
 */
using ExcelDna.Integration;
using System;
using System.IO.Ports;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;


namespace obdanor.addin
{
    public class DatabaseCreateResult
    {
        public string DatabaseRef { get; set; }
        public IntPtr HandlerPtr { get; set; }
    }
}
