/*
 * The three kinds a CSV column can be treated as: text, number and date.
 */
namespace obdanor.addin.Ribbon.FormHelpers
{
    internal enum CsvColumnType { Text, Number, Date }
}
