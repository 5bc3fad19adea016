/*
 * Turns ConnectionSettings into a SQL Server or PostgreSQL connection string and, through Create,
 * into an unopened connection of the matching provider type. Both methods throw
 * NotSupportedException for any other kind.
 */
using System;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Npgsql;

namespace BrareLor.Core;

/// <summary>Builds ADO.NET connections for the server-backed sources.</summary>
public static class ServerConnections
{
    public static string Build(ConnectionSettings settings)
    {
        // The timeout is clamped to 1..120 seconds. A port of 0 or less takes the kind's default
        // from LookupDataSourceFactory, and a port above 65535 throws.
        var timeout = Math.Max(1, Math.Min(120, settings.TimeoutSeconds));
        var port = settings.Port > 0 ? settings.Port : LookupDataSourceFactory.DefaultPort(settings.Kind);
        if (port > 65535)
            throw new ArgumentOutOfRangeException("Port");
        switch (settings.Kind)
        {
            case DataSourceKind.SqlServer:
                // LocalDB instances are addressed by name alone, while any other host gets ',port'
                // appended, the form SQL Server uses for an explicit port. Windows authentication
                // blanks the user name and password, and encryption is always mandatory.
                return new SqlConnectionStringBuilder
                {
                    DataSource = settings.Host.StartsWith("(localdb)\\", StringComparison.OrdinalIgnoreCase)
                        ? settings.Host
                        : settings.Host + "," + port.ToString(),
                    InitialCatalog = settings.Database,
                    IntegratedSecurity = settings.WindowsAuthentication,
                    UserID = settings.WindowsAuthentication ? "" : settings.User,
                    Password = settings.WindowsAuthentication ? "" : settings.Password,
                    Encrypt = SqlConnectionEncryptOption.Mandatory,
                    TrustServerCertificate = settings.TrustServerCertificate,
                    ConnectTimeout = timeout,
                    ApplicationName = "BrareLor"
                }.ConnectionString;
            case DataSourceKind.PostgreSql:
                // TrustServerCertificate set to true selects Require, which encrypts without
                // checking the certificate; false selects VerifyFull.
                return new NpgsqlConnectionStringBuilder
                {
                    Host = settings.Host,
                    Port = port,
                    Database = settings.Database,
                    Username = settings.User,
                    Password = settings.Password,
                    Timeout = timeout,
                    CommandTimeout = timeout,
                    ApplicationName = "BrareLor",
                    SslMode = settings.TrustServerCertificate ? SslMode.Require : SslMode.VerifyFull
                }.ConnectionString;
            default:
                throw new NotSupportedException("Expected SQL Server or PostgreSQL.");
        }
    }

    /// <summary>
    /// Create calls Build, so the same port and kind checks apply here, and the returned connection
    /// is not yet open.
    /// </summary>
    public static DbConnection Create(ConnectionSettings settings)
    {
        switch (settings.Kind)
        {
            case DataSourceKind.SqlServer:
                return new SqlConnection(Build(settings));
            case DataSourceKind.PostgreSql:
                return new NpgsqlConnection(Build(settings));
            default:
                throw new NotSupportedException("Expected SQL Server or PostgreSQL.");
        }
    }
}
