/*
 * Loads the native core DLL once per process. It points the Windows DLL search path at the add-in
 * folder and sets a per-user working directory for database files. It then loads the core DLL from
 * the add-in folder by full path. If that load fails, it probes each known dependency in turn and
 * shows the per-file results in a message box. Only a successful load sets the flag that makes
 * later calls return at once, so a failed attempt is retried on the next call.
 */
using System;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using System.Windows.Forms;
using System.Text;
using System.IO;

namespace obdanor.addin
{
    public static class NativeLoader
    {
        private const string CoreDll = "alvivel.core.dll";

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetDllDirectory(string lpPathName);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetCurrentDirectory(string lpPathName);

        /// <summary>
        /// Used both for the core DLL, whose handle is kept, and for dependency probes, whose
        /// handles are freed straight away.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Set to true only after LoadLibrary succeeds; failures and exceptions leave it false so
        /// the next call starts over.
        /// </summary>
        private static bool _initialized = false;

        public static void EnsureNativeLoaded()
        {
            if (_initialized)
                return;

            try
            {
                // Determine add-in folder
                string xllPath = ExcelDnaUtil.XllPath;
                // Falls back to the app domain base directory when Excel-DNA reports no XLL path.
                if (string.IsNullOrWhiteSpace(xllPath))
                    xllPath = AppDomain.CurrentDomain.BaseDirectory;

                string addinFolder = Path.GetDirectoryName(xllPath);
                // Path.GetDirectoryName returns null or empty for a root or bare file name, which
                // would give SetDllDirectory nothing useful.
                if (string.IsNullOrWhiteSpace(addinFolder))
                    throw new InvalidOperationException($"Could not determine add-in directory. XllPath='{xllPath}'");

                // Tell Windows where to find sibling DLLs (duckdb, vcruntime, etc.)
                SetDllDirectory(addinFolder);
                NativeLogger.Info($"NativeLoader: add-in directory set to {addinFolder}");
                
                // Set stable working directory for DuckDB database files
                string workDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AlviVel", "ObdaNor", "native-work");
                NativeLogger.Info($"NativeLoader: setting working directory to {workDir}");
                // The folder is created first because SetCurrentDirectory fails on a path that
                // does not exist.
                Directory.CreateDirectory(workDir);
                // Relative database file names used by native code resolve against this per-user
                // folder rather than Excel's own working directory.
                SetCurrentDirectory(workDir);
                NativeLogger.Info($"NativeLoader: working directory set to {workDir}");

                // Explicitly load the native core DLL
                string corePath = Path.Combine(addinFolder, CoreDll);
                NativeLogger.Info($"NativeLoader: loading core DLL from {corePath}");
                // Checked before loading so a missing file gets a readable message instead of a
                // bare Win32 error code.
                if (!File.Exists(corePath))
                {
                    throw new FileNotFoundException(
                        $"The native library '{CoreDll}' was not found in the add-in folder.\n\n" +
                        $"Expected location:\n  {corePath}\n\n" +
                        $"Please reinstall the add-in or contact your administrator.",
                        corePath);
                }

                // The handle is deliberately not freed, keeping the module loaded so later calls
                // that name the same DLL find it already in the process.
                IntPtr handle = LoadLibrary(corePath);
                // Read immediately, because the logging on the next lines can make other Win32
                // calls that overwrite the last-error value.
                int lastErr = Marshal.GetLastWin32Error();

                NativeLogger.Info($"{nameof(NativeLoader)}: LoadLibrary result = {(handle != IntPtr.Zero ? "SUCCESS" : "FAILED")}, handle = {handle}, Win32 error = {lastErr}");

                if (handle == IntPtr.Zero)
                {
                    NativeLogger.Error($"{nameof(NativeLoader)}: Failed to load '{CoreDll}' (Win32 error {lastErr})");

                    // Probe individual dependency DLLs to find which one is missing/blocked
                    var depNames = new[] { "vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll",
                        "msvcp140_1.dll", "msvcp140_2.dll", "duckdb.dll", "libmysql.dll", "alvivel.data.dll" };
                    // Collects one line per dependency for the dialog text, mirroring what is
                    // written to the log.
                    var diag = new StringBuilder();
                    diag.AppendLine($"Dependency probe (SetDllDirectory='{addinFolder}'):");
                    foreach (var dep in depNames)
                    {
                        string depPath = Path.Combine(addinFolder, dep);
                        bool inFolder = File.Exists(depPath);
                        // A file present in the add-in folder is loaded by full path; otherwise
                        // the bare name lets Windows use its normal search, including the
                        // SetDllDirectory folder.
                        IntPtr h = LoadLibrary(inFolder ? depPath : dep);
                        int depErr = Marshal.GetLastWin32Error();
                        if (h != IntPtr.Zero)
                        {
                            // The probe only tests loadability, so each successful probe handle is
                            // released at once.
                            FreeLibrary(h);
                            string loc = inFolder ? "(in addin folder)" : "(found via PATH/System32)";
                            diag.AppendLine($"  [OK  ] {dep} {loc}");
                            NativeLogger.Info($"NativeLoader: probe [OK  ] {dep} {loc}");
                        }
                        else
                        {
                            string loc = inFolder ? "(in addin folder)" : "(NOT in addin folder)";
                            diag.AppendLine($"  [FAIL] {dep} {loc} — Win32 error {depErr}");
                            NativeLogger.Error($"{nameof(NativeLoader)}: probe [FAIL] {dep} {loc} — Win32 error {depErr}");
                        }
                    }

                    // Shows the core load error with the full probe report, the add-in folder and
                    // the log path, so the user can see which file failed.
                    MessageBox.Show(
                        $"Failed to load '{CoreDll}' (Win32 error {lastErr}).\n\n{diag}\nPlease install the Visual C++ 2015-2022 Redistributable (x64)\nand ensure all DLLs are present in the add-in folder.\n\nAdd-in folder: {addinFolder}\nLog: {NativeLogger.LogFilePath}",
                        "ObdaNor — Failed to Load Native Libraries",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    // Deliberately NOT throwing: leave _initialized=false so the next
                    // call retries LoadLibrary and shows this dialog if still failing.
                    return;
                }

                _initialized = true;
            }
            catch (Exception ex)
            {
                // Exceptions such as the missing-file case are logged and shown but not rethrown,
                // and _initialized stays false.
                NativeLogger.Error($"{nameof(NativeLoader)}: {ex.Message}", ex);
                MessageBox.Show(ex.Message, "ObdaNor — Failed to Load Native Libraries", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
