using System;

namespace BrareLor.ExcelAddIn
{
    /// <summary>
    /// How settings.ini stores the connection password and the multi-line query text. The viewer
    /// writes the file and the add-in reads it, so both use this one copy.
    /// </summary>
    internal static class SettingsSecret
    {
        /// <summary>
        /// Encrypts with DPAPI for the current Windows user and returns Base64. Any failure returns
        /// an empty string, which means the stored password is blank, not kept in plain text. Empty
        /// input stays empty.
        /// </summary>
        internal static string Protect(string value) {
            if (String.IsNullOrEmpty(value)) {
                return string.Empty;
            }

            try {
                byte[] secret = System.Text.Encoding.UTF8.GetBytes(value);
                byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                    secret,
                    null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(protectedBytes);
            } catch (Exception) {
                return string.Empty;
            }
        }

        /// <summary>
        /// Only the same Windows user, normally on the same machine, can decrypt this value. Bad
        /// Base64, a foreign user or any other failure gives an empty string instead of an
        /// exception.
        /// </summary>
        internal static string Unprotect(string value) {
            if (String.IsNullOrWhiteSpace(value)) {
                return string.Empty;
            }

            try {
                byte[] protectedBytes = Convert.FromBase64String(value);
                byte[] secret = System.Security.Cryptography.ProtectedData.Unprotect(
                    protectedBytes,
                    null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(secret);
            } catch (Exception) {
                return string.Empty;
            }
        }

        /// <summary>
        /// Backslashes are doubled first so that escapes added later are not doubled again. CRLF
        /// and lone CR become LF before the newline escape, so the value always fits on one line.
        /// For example, a value with a backslash followed by a line break on the next line is
        /// written as a doubled backslash followed by a backslash-n escape.
        /// </summary>
        internal static string EncodeMultiline(string value) {
            if (String.IsNullOrEmpty(value)) {
                return string.Empty;
            }
            return value
                .Replace("\\", "\\\\")
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t");
        }

        /// <summary>
        /// Reverses EncodeMultiline. Backslash followed by n, t or another backslash becomes LF,
        /// tab or a single backslash. An unknown escape keeps both characters, and a trailing lone
        /// backslash is kept as-is. CR is never restored, so text read back uses LF line ends.
        /// </summary>
        internal static string DecodeMultiline(string value) {
            if (String.IsNullOrEmpty(value)) {
                return string.Empty;
            }
            var builder = new System.Text.StringBuilder(value.Length);
            for (int i = 0; i < value.Length; ++i) {
                char ch = value[i];
                if (ch != '\\' || i + 1 >= value.Length) {
                    builder.Append(ch);
                    continue;
                }

                char next = value[++i];
                // For an unknown escape, the ternary appends the backslash and the line below then
                // appends the escaped character itself.
                builder.Append(next == 'n' ? '\n' : next == 't' ? '\t' : next == '\\' ? '\\' : '\\');
                if (next == 'n' || next == 't' || next == '\\') {
                    continue;
                }
                builder.Append(next);
            }
            return builder.ToString();
        }
    }
}
