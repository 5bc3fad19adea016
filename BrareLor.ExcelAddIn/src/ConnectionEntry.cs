/*
 * Holds one saved database connection and turns it into a single string and back. Encode writes
 * every property as a key=value field joined by FieldSeparator. Decode starts from the
 * constructor's defaults and overwrites only the fields it recognises, so a partial string still
 * yields a complete entry. UniqueName and IsTaken keep names distinct, ignoring letter case,
 * within a list, and DefaultPort asks LookupDataSourceFactory for the port that goes with a kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BrareLor.Core;

namespace BrareLor.ExcelAddIn
{
    /// <summary>
    /// One saved database connection.
    /// </summary>
    internal sealed class ConnectionEntry
    {
        /// <summary>
        /// Joins fields in the encoded string; Append strips it from every value, so a value can
        /// never split into two fields, though that character is lost from the value.
        /// </summary>
        private const string FieldSeparator = "\x1F";

        /// <summary>
        /// Defaults an entry keeps when Decode gets an empty string or a field is missing: kind
        /// MySQL on port 3306 with charset utf8mb4, other strings empty and both flags false.
        /// </summary>
        public ConnectionEntry()
        {
            Name = string.Empty;
            Kind = "MySQL";
            Host = string.Empty;
            Port = 3306;
            Database = string.Empty;
            User = string.Empty;
            Password = string.Empty;
            Charset = "utf8mb4";
        }

        public string Name { get; set; }
        public string Kind { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Database { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public bool WindowsAuthentication { get; set; }
        public bool TrustServerCertificate { get; set; }
        public string Charset { get; set; }

        /// <summary>
        /// Only name, host and database must be non-blank; port, user and password are not checked
        /// here.
        /// </summary>
        public bool IsUsable
        {
            get { return !string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(Host) && !string.IsNullOrWhiteSpace(Database); }
        }

        /// <summary>
        /// Copies all ten properties into a new entry; strings are immutable, so editing the copy
        /// never changes this one.
        /// </summary>
        public ConnectionEntry Clone()
        {
            return new ConnectionEntry
            {
                Name = Name,
                Kind = Kind,
                Host = Host,
                Port = Port,
                Database = Database,
                User = User,
                Password = Password,
                WindowsAuthentication = WindowsAuthentication,
                TrustServerCertificate = TrustServerCertificate,
                Charset = Charset
            };
        }

        public string Encode()
        {
            var builder = new StringBuilder();
            Append(builder, "name", Name);
            Append(builder, "kind", Kind);
            Append(builder, "host", Host);
            Append(builder, "port", Port.ToString(CultureInfo.InvariantCulture));
            Append(builder, "db", Database);
            Append(builder, "user", User);
            Append(builder, "pass", Password);
            Append(builder, "charset", Charset);
            // bool.ToString writes True or False, which Decode compares without regard to case.
            Append(builder, "windowsAuth", WindowsAuthentication.ToString());
            Append(builder, "trustCertificate", TrustServerCertificate.ToString());
            return builder.ToString();
        }

        public static ConnectionEntry Decode(string stored)
        {
            var entry = new ConnectionEntry();
            if (string.IsNullOrWhiteSpace(stored))
            {
                return entry;
            }

            // Only the first '=' splits key from value, so a value may itself contain '='. A field
            // with no '=' or an empty key is skipped, unknown keys are ignored, and when a key is
            // repeated the last one wins.
            foreach (string field in stored.Split(new[] { FieldSeparator }, StringSplitOptions.None))
            {
                int split = field.IndexOf('=');
                if (split <= 0)
                {
                    continue;
                }

                string key = field.Substring(0, split);
                string value = field.Substring(split + 1);
                switch (key)
                {
                    case "name": entry.Name = value; break;
                    // A blank kind falls back to MySQL; further down, a port that is not an
                    // integer leaves 3306 in place.
                    case "kind": entry.Kind = string.IsNullOrWhiteSpace(value) ? "MySQL" : value; break;
                    case "host": entry.Host = value; break;
                    case "port":
                        int port;
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
                        {
                            entry.Port = port;
                        }
                        break;
                    case "db": entry.Database = value; break;
                    case "user": entry.User = value; break;
                    case "pass": entry.Password = value; break;
                    case "windowsAuth": entry.WindowsAuthentication = string.Equals(value, "True", StringComparison.OrdinalIgnoreCase); break;
                    case "trustCertificate": entry.TrustServerCertificate = string.Equals(value, "True", StringComparison.OrdinalIgnoreCase); break;
                    case "charset": entry.Charset = value; break;
                }
            }

            return entry;
        }

        /// <summary>
        /// Returns wanted, trimmed, or "New connection" when blank, with " 2", " 3" and so on
        /// appended until no other entry has that name. With "Sales" and "sales 2" already listed,
        /// "Sales" gives "Sales 3". Passing the entry being renamed as self stops it clashing with
        /// its own name.
        /// </summary>
        public static string UniqueName(string wanted, IList<ConnectionEntry> existing, ConnectionEntry self)
        {
            string baseName = string.IsNullOrWhiteSpace(wanted) ? "New connection" : wanted.Trim();
            string candidate = baseName;
            int number = 2;
            while (IsTaken(candidate, existing, self))
            {
                candidate = baseName + " " + number.ToString(CultureInfo.InvariantCulture);
                number++;
            }
            return candidate;
        }

        private static bool IsTaken(string name, IList<ConnectionEntry> existing, ConnectionEntry self)
        {
            if (existing == null)
            {
                return false;
            }

            foreach (ConnectionEntry entry in existing)
            {
                // Self is excluded by reference, so a different entry with an equal name still
                // counts as taken.
                if (!ReferenceEquals(entry, self) && string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public static int DefaultPort(string kind)
        {
            return LookupDataSourceFactory.DefaultPort(LookupDataSourceFactory.ParseKind(kind));
        }

        private static void Append(StringBuilder builder, string key, string value)
        {
            // The separator goes only between fields, so the string never starts or ends with one;
            // a null value is written as empty.
            if (builder.Length > 0)
            {
                builder.Append(FieldSeparator);
            }

            builder.Append(key);
            builder.Append('=');
            builder.Append((value ?? string.Empty).Replace(FieldSeparator, string.Empty));
        }
    }
}
