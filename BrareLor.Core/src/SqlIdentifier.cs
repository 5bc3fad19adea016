/*
 * Turns table and column names into delimited identifiers for each backend. IsValid gates every
 * name, and Quote wraps it in the backend's delimiters, doubling any embedded closing delimiter.
 * Qualify and QuoteTable build schema.table forms from Quote. QuoteTable parses user text and
 * unescapes quoted parts first, so Quote escapes each part exactly once; malformed input throws
 * ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace BrareLor.Core;

/// <summary>
/// Quotes table and column names. The names are chosen from introspection, but they still
/// never reach the query as an interpolated token — only through these methods.
/// </summary>
public static class SqlIdentifier
{
    /// <summary>
    /// Rejects null and blank names, names over 128 characters and any name containing a control
    /// character; a 129-character name returns false.
    /// </summary>
    public static bool IsValid(string? name)
    {
        if (name is null || string.IsNullOrWhiteSpace(name) || name.Length > 128)
        {
            return false;
        }

        // A control character has no business inside a name and is the usual sign of an
        // attempted injection.
        foreach (char character in name)
        {
            if (char.IsControl(character))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Only the backend's closing delimiter is doubled: a]b on SqlServer gives [a]]b]. Firebird,
    /// Odbc, Sqlite and PostgreSql all get double quotes.
    /// </summary>
    public static string Quote(string name, DataSourceKind kind)
    {
        if (!IsValid(name))
        {
            throw new ArgumentException($"'{name}' is not a valid table or column name.", nameof(name));
        }

        switch (kind)
        {
            case DataSourceKind.MySql:
                return "`" + name.Replace("`", "``") + "`";
            case DataSourceKind.SqlServer:
                return "[" + name.Replace("]", "]]") + "]";
            default:
                return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }

    /// <summary>
    /// Each half is validated and quoted separately, so a dot inside either name stays part of that
    /// name.
    /// </summary>
    public static string Qualify(string schema, string table, DataSourceKind kind)
    {
        return Quote(schema, kind) + "." + Quote(table, kind);
    }

    /// <summary>
    /// Accepts exactly one table, optionally schema-qualified.
    /// </summary>
    public static string QuoteTable(string name, DataSourceKind kind)
    {
        // Only SqlServer and PostgreSql parse schema.table; other kinds quote the whole text as
        // one name, so a.b becomes a single identifier.
        switch (kind)
        {
            case DataSourceKind.SqlServer:
            case DataSourceKind.PostgreSql:
                // A null name becomes empty, skips the loop and is rejected by the parts.Count
                // check after it.
                string source = (name ?? "").Trim();
                var parts = new List<string>();
                int index = 0;
                while (index < source.Length)
                {
                    var part = new System.Text.StringBuilder();
                    while (index < source.Length && char.IsWhiteSpace(source[index]))
                    {
                        index++;
                    }

                    if (index == source.Length)
                    {
                        throw new ArgumentException("Enter a table name.");
                    }

                    char character = source[index];
                    // Brackets open a quoted part only on SqlServer; on PostgreSql a [ is an
                    // ordinary character of a bare part.
                    bool quoted = character == '"' || (character == '[' && kind == DataSourceKind.SqlServer);
                    if (quoted)
                    {
                        char closing = character == '[' ? ']' : '"';
                        index++;
                        bool closed = false;
                        while (index < source.Length)
                        {
                            char current = source[index++];
                            if (current == closing)
                            {
                                // A doubled closing quote is one literal quote character.
                                if (index < source.Length && source[index] == closing)
                                {
                                    index++;
                                }
                                else
                                {
                                    closed = true;
                                    break;
                                }
                            }

                            part.Append(current);
                        }

                        if (!closed)
                        {
                            throw new ArgumentException("The table name has an unclosed quote.");
                        }
                    }
                    else
                    {
                        // A bare part runs to the next dot and is then trimmed, so dbo . orders
                        // parses as dbo and orders. An empty bare part, as in .orders, fails in
                        // Quote.
                        while (index < source.Length && source[index] != '.')
                        {
                            part.Append(source[index++]);
                        }
                    }

                    // Quoted parts keep their inner spaces exactly, and the unescaped text is
                    // escaped again by Quote.
                    string raw = quoted ? part.ToString() : part.ToString().Trim();
                    parts.Add(Quote(raw, kind));
                    while (index < source.Length && char.IsWhiteSpace(source[index]))
                    {
                        index++;
                    }

                    if (index == source.Length)
                    {
                        break;
                    }

                    // Rejects anything but a dot between parts, a trailing dot and a third part:
                    // a.b.c throws once two parts exist.
                    if (source[index++] != '.' || index == source.Length || parts.Count >= 2)
                    {
                        throw new ArgumentException("Use a table name or schema.table.");
                    }
                }

                if (parts.Count == 0)
                {
                    throw new ArgumentException("Enter a table name.");
                }

                // On PostgreSql, dbo."My""Table" yields "dbo"."My""Table": the doubled quote is
                // unescaped while parsing and escaped again by Quote.
                return string.Join(".", parts);
            default:
                return Quote(name, kind);
        }
    }
}
