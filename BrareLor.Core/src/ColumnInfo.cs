/*
 * Holds one column's name, its reported data type and a numeric flag.
 */
namespace BrareLor.Core;

public sealed record ColumnInfo(string Name, string DataType, bool IsNumeric);
