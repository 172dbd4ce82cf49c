/*
 * Abstracts resolving a database name to its on-disk file path.
 */
namespace obdanor.addin.Helpers
{
    public interface IDBPathHelper
    {
        string GetInDiskDBPath(string dbName);
    }
}
