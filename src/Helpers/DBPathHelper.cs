/*
 * Builds paths under the add-in's per-user data folder; GetInDiskDBPath creates the databases
 * subfolder when it is absent and names a file after the database, so "sales" gives
 * databases\sales.duckdb there.
 */
using System;
using System.IO;

namespace obdanor.addin.Helpers
{
    public class DBPathHelper : IDBPathHelper
    {
        /// <summary>
        /// The add-in's data folder: LocalApplicationData/AlviVel/ObdaNor.
        /// </summary>
        public static string DataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlviVel", "ObdaNor");

        public string GetInDiskDBPath(string dbName)
        {
            string folder = Path.Combine(DataFolder, "databases");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, dbName + ".duckdb");
        }
    }
}
