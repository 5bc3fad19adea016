using System;

namespace BrareLor.Core
{
    /// <summary>
    /// Chooses the right data source implementation for a connection profile.
    /// </summary>
    public static class LookupDataSourceFactory
    {
        /// <summary>
        /// Each profile gets a fresh data source; SQL Server and PostgreSQL share one
        /// implementation, and any other kind throws NotSupportedException.
        /// </summary>
        public static ILookupDataSource Create(ConnectionSettings settings)
        {
            if (settings is null)
                throw new ArgumentNullException(nameof(settings));

            return settings.Kind switch
            {
                DataSourceKind.MySql => new MySqlLookupDataSource(settings),
                DataSourceKind.Firebird => new FirebirdLookupDataSource(settings),
                DataSourceKind.SqlServer => new ServerLookupDataSource(settings),
                DataSourceKind.PostgreSql => new ServerLookupDataSource(settings),
                _ => throw new NotSupportedException(settings.Kind + " connections are not supported yet."),
            };
        }

        /// <summary>
        /// Maps a stored database-type string back to its enum value. Tolerant of alternate
        /// spellings: "MSSQL" and "SqlServer" map to SqlServer, and "Postgres"/"PostgreSQL" map
        /// to PostgreSql. Anything else other than "Firebird" falls back to MySql.
        /// </summary>
        public static DataSourceKind ParseKind(string? stored)
        {
            // Spaces are removed so "SQL Server" and "Postgre SQL" match the compact spellings
            // below.
            var normalized = (stored ?? "").Replace(" ", "");
            if (normalized.Equals("SqlServer", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("MSSQL", StringComparison.OrdinalIgnoreCase))
            {
                return DataSourceKind.SqlServer;
            }

            if (normalized.Equals("PostgreSQL", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("Postgres", StringComparison.OrdinalIgnoreCase))
            {
                return DataSourceKind.PostgreSql;
            }

            return normalized.Equals("Firebird", StringComparison.OrdinalIgnoreCase)
                ? DataSourceKind.Firebird
                : DataSourceKind.MySql;
        }

        /// <summary>The conventional default port for each database type.</summary>
        public static int DefaultPort(DataSourceKind kind) => kind switch
        {
            DataSourceKind.Firebird => 3050,
            DataSourceKind.SqlServer => 1433,
            DataSourceKind.PostgreSql => 5432,
            _ => 3306,
        };

        /// <summary>The suggested connection charset for each database type.</summary>
        public static string DefaultCharset(DataSourceKind kind) =>
            kind == DataSourceKind.MySql ? "utf8mb4" : "UTF8";

        /// <summary>
        /// Resolves the port the connection should actually use. SQL Server and PostgreSQL keep
        /// any positive stored port and otherwise use their own default. For MySQL and Firebird a
        /// port equal to the other of those two types' default is treated as stale from a type
        /// switch, so it and an unset port resolve to the selected type's own default.
        /// </summary>
        public static int ResolvePort(DataSourceKind kind, int storedPort)
        {
            // These two types never inherit a port from MySQL or Firebird, so only a non-positive
            // port counts as unset.
            if (kind == DataSourceKind.SqlServer || kind == DataSourceKind.PostgreSql)
                return storedPort <= 0 ? DefaultPort(kind) : storedPort;

            // For MySql/Firebird only the other server type's default is stale.
            var other = kind == DataSourceKind.Firebird ? DataSourceKind.MySql : DataSourceKind.Firebird;
            // Example: switching a profile from Firebird to MySQL with a stored 3050 resolves to
            // 3306, while a custom 3307 is kept.
            return storedPort <= 0 || storedPort == DefaultPort(other) ? DefaultPort(kind) : storedPort;
        }

        /// <summary>
        /// Resolves the charset the connection should actually use, repairing a stale charset left
        /// over from switching database type. An unset charset, or one equal to the default of the
        /// other type (MySQL for Firebird, Firebird for everything else), resolves to the selected
        /// type's own default; any other charset is kept.
        /// </summary>
        public static string ResolveCharset(DataSourceKind kind, string? storedCharset)
        {
            // Whitespace-only counts as unset and resolves to the type default.
            var charset = (storedCharset ?? string.Empty).Trim();
            if (charset.Length == 0)
                return DefaultCharset(kind);

            // For SQL Server and PostgreSQL the "other" default is Firebird's "UTF8", which equals
            // their own default, so such a value resolves to itself.
            var other = kind == DataSourceKind.Firebird ? DataSourceKind.MySql : DataSourceKind.Firebird;
            // Example: MySQL with a stored "UTF8" becomes "utf8mb4", and Firebird with "utf8mb4"
            // becomes "UTF8".
            return charset.Equals(DefaultCharset(other), StringComparison.OrdinalIgnoreCase)
                ? DefaultCharset(kind)
                : charset;
        }
    }

    /// <summary>
    /// Thrown when the database cannot be reached or a query is rejected.
    /// Messages are meant to be shown to the user.
    /// </summary>
    public sealed class LookupException : Exception
    {
        public LookupException(string message, Exception? innerException = null)
            : base(message, innerException)
        {
        }
    }
}
