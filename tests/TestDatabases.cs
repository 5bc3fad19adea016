/*
 * Builds ConnectionSettings for each test server from BRARELOR_<prefix>_<name> environment
 * variables, with fixed defaults when a variable is unset or empty. Every property read builds new
 * settings, so a test can change its copy with 'with' without touching others.
 */
using BrareLor.Core;

namespace BrareLor.Tests;

/// <summary>
/// The local test servers that tests/databases.sh starts; it sets these variables.
/// </summary>
internal static class TestDatabases
{
    public static ConnectionSettings MySql => Read("MYSQL", DataSourceKind.MySql, 3306);

    public static ConnectionSettings PostgreSql => Read("PG", DataSourceKind.PostgreSql, 5432);

    /// <summary>
    /// Firebird takes a database file path instead of a name and fixes the charset to UTF8.
    /// </summary>
    public static ConnectionSettings Firebird => Read("FB", DataSourceKind.Firebird, 3050, "/tmp/brarelor-db/fb/brarelor_test.fdb") with { Charset = "UTF8" };

    private static ConnectionSettings Read(string prefix, DataSourceKind kind, int port, string database = "brarelor_test") => new()
    {
        Kind = kind,
        Host = Env(prefix, "HOST", "127.0.0.1"),
        Port = int.Parse(Env(prefix, "PORT", port.ToString())),
        User = Env(prefix, "USER", "brarelor"),
        Password = Env(prefix, "PASSWORD", "brarelor"),
        TrustServerCertificate = true,
        Database = Env(prefix, "DATABASE", database),
    };

    private static string Env(string prefix, string name, string fallback) =>
        Environment.GetEnvironmentVariable("BRARELOR_" + prefix + "_" + name) is { Length: > 0 } value ? value : fallback;
}
