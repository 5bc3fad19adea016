/*
 * Lists the database backends; SqlIdentifier picks its identifier quoting style from these values.
 */
namespace BrareLor.Core;

public enum DataSourceKind
{
    MySql,
    Firebird,
    SqlServer,
    Odbc,
    Sqlite,
    PostgreSql,
}
