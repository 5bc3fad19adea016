/*
 * Holds the connection settings the data sources read and the result of a connection test.
 */
namespace BrareLor.Core;

public sealed record ConnectionSettings
{
    public DataSourceKind Kind { get; init; }
    public string Host { get; init; } = string.Empty;
    public int Port { get; init; } = 3306;
    public string Database { get; init; } = string.Empty;
    public string User { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
    public bool WindowsAuthentication { get; init; }
    public bool TrustServerCertificate { get; init; }
    public string Charset { get; init; } = "utf8mb4";
    public int TimeoutSeconds { get; init; } = 8;

    /// <summary>
    /// Usable means a non-blank host and database and a port from 1 to 65535; user, password and
    /// charset are not checked.
    /// </summary>
    public bool IsUsable => !string.IsNullOrWhiteSpace(Host) && !string.IsNullOrWhiteSpace(Database) && Port is > 0 and <= 65535;
}

public sealed record ConnectionTestResult(bool Succeeded, string Message, string? ServerVersion = null)
{
    /// <summary>
    /// A null server version still counts as success, with the plain text 'Connected.'.
    /// </summary>
    public static ConnectionTestResult Ok(string? version) =>
        new(true, version is null ? "Connected." : "Connected to server " + version + ".", version);

    public static ConnectionTestResult Fail(string message) => new(false, message);
}
