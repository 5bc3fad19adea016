/*
 * Clears the connection pools of four client libraries, each in its own try, so one failing
 * library does not stop the rest.
 */
namespace BrareLor.Core;

public static class LookupConnectionPools
{
    public static void ClearAll()
    {
        try { Microsoft.Data.SqlClient.SqlConnection.ClearAllPools(); } catch { }
        try { Npgsql.NpgsqlConnection.ClearAllPools(); } catch { }
        try { MySqlConnector.MySqlConnection.ClearAllPools(); } catch { }
        try { FirebirdSql.Data.FirebirdClient.FbConnection.ClearAllPools(); } catch { }
    }
}
