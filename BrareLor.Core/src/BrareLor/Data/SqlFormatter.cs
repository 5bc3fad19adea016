using System;
using System.Collections.Generic;
using System.Text;

namespace BrareLor.Data
{
    /// <summary>
    /// Breaks a SQL string onto lines without changing what it says.
    ///
    /// <para>
    /// It is deliberately small. It only understands the clauses that open a logical line.
    /// A join or condition goes onto its own indented line, and each select-list item at depth
    /// zero gets its own line. Everything else stays on one line, and there is no language
    /// grammar. String literals, quoted identifiers, bracketed names and comments are copied
    /// through untouched, and commas inside brackets are not split. A query it cannot make
    /// sense of is returned unchanged.
    /// </para>
    /// </summary>
    public static class SqlFormatter
    {
        /// <summary>What one level of nesting costs.</summary>
        private const string Indent = @"    ";

        public static string Format(string sql)
        {
            // Null becomes an empty string, while whitespace-only text is returned as it came, so
            // a caller never gets null back.
            if (string.IsNullOrWhiteSpace(sql))
                return sql ?? string.Empty;

            // Any failure in formatting falls back to the original text, so a log view always has
            // something to show.
            try
            {
                return FormatCore(sql);
            }
            catch (Exception)
            {
                return sql;
            }
        }

        private static string FormatCore(string sql)
        {
            List<string> tokens = Tokenise(sql);

            StringBuilder builder = new StringBuilder();
            int depth = 0;
            bool atLineStart = true;

            for (int i = 0; i < tokens.Count; i++)
            {
                string token = tokens[i];
                // The tokeniser never yields empty tokens, so this only guards against a change
                // there.
                if (token.Length == 0)
                    continue;

                // Anything opaque is emitted verbatim, with a space only where one ends up
                // being needed between two words.
                if (IsLiteral(token))
                {
                    // The space is skipped after an opening bracket, so the first item of a list
                    // stays against it, as in "(a".
                    if (!atLineStart && !FollowsOpenBracket(builder))
                        builder.Append(' ');
                    builder.Append(token);
                    atLineStart = false;
                    // A line comment runs to the end of its line, so whatever follows starts a new one.
                    if (token.StartsWith("--", StringComparison.Ordinal))
                    {
                        // Indent 1 because the text after a comment is read as part of the clause
                        // in progress.
                        NewLine(builder, 1);
                        atLineStart = true;
                    }
                    continue;
                }

                if (token == "(")
                {
                    // No space before the bracket after a word, so "COUNT(" and "CAST(" stay
                    // joined, but "IN (" keeps its space.
                    if (!atLineStart && !FollowsWord(builder) && !FollowsOpenBracket(builder))
                        builder.Append(' ');
                    builder.Append('(');
                    depth++;
                    atLineStart = false;
                    continue;
                }
                if (token == ")")
                {
                    // The depth is clamped at zero, so an unbalanced ")" cannot push later clauses
                    // below zero and stop them from breaking.
                    depth = Math.Max(0, depth - 1);
                    builder.Append(')');
                    atLineStart = false;
                    continue;
                }
                if (token == ",")
                {
                    builder.Append(',');
                    // Commas inside brackets stay inline. Only top-level select or group items get
                    // their own line.
                    if (depth == 0)
                    {
                        NewLine(builder, depth + 1);
                        atLineStart = true;
                    }
                    continue;
                }

                string clause = MatchClause(tokens, i, MajorClauses);
                // A clause keyword inside brackets, as in a subquery, is left inline, so nested
                // queries stay on one line.
                if (clause != null && depth == 0)
                {
                    // There is no break before the first clause, so the output never opens with a
                    // blank line.
                    if (builder.Length > 0)
                        NewLine(builder, 0);
                    builder.Append(clause);
                    // Skips the extra words of a multi-word clause. "GROUP BY" is two tokens, so i
                    // moves on by one more.
                    i += WordCount(clause) - 1;
                    NewLine(builder, 1);
                    atLineStart = true;
                    continue;
                }

                clause = MatchClause(tokens, i, JoinClauses);
                if (clause != null && depth == 0)
                {
                    // Joins and conditions go one level in under the clause they belong to. The
                    // text after them stays on that same line.
                    NewLine(builder, 1);
                    builder.Append(clause);
                    i += WordCount(clause) - 1;
                    atLineStart = false;
                    continue;
                }

                if (!atLineStart && !FollowsOpenBracket(builder))
                    builder.Append(' ');
                builder.Append(token);
                atLineStart = false;
            }

            return builder.ToString().TrimEnd();
        }

        private static void NewLine(StringBuilder builder, int depth)
        {
            // Trailing spaces are trimmed first, so no line ends in whitespace before the break.
            while (builder.Length > 0 && builder[builder.Length - 1] == ' ')
                builder.Length--;
            if (builder.Length > 0)
                builder.Append(Environment.NewLine);
            for (int i = 0; i < depth; i++)
                builder.Append(Indent);
        }

        /// <summary>
        /// Does the clause start at <paramref name="index"/>? Each word is matched against
        /// the token list rather than against raw text, so the spacing of the input does not
        /// matter.
        /// </summary>
        private static string MatchClause(List<string> tokens, int index, string[] clauses)
        {
            foreach (string clause in clauses)
            {
                // Clause phrases are single-spaced, so splitting on ' ' gives exactly one part per
                // token.
                string[] parts = clause.Split(' ');
                // A phrase longer than the tokens that are left cannot match, and skipping it also
                // keeps the index in range.
                if (index + parts.Length > tokens.Count)
                    continue;

                bool match = true;
                for (int i = 0; i < parts.Length; i++)
                {
                    if (!string.Equals(tokens[index + i], parts[i], StringComparison.OrdinalIgnoreCase))
                    {
                        match = false;
                        break;
                    }
                }
                if (match)
                    return clause;
            }
            return null;
        }

        private static int WordCount(string clause)
        {
            return clause.Split(' ').Length;
        }

        /// <summary>
        /// A call or a cast, which must keep its opening bracket on the word before it.
        /// </summary>
        private static bool FollowsWord(StringBuilder builder)
        {
            if (builder.Length == 0)
                return false;
            char last = builder[builder.Length - 1];
            // The underscore counts, so names such as "my_func(" keep their bracket too.
            return char.IsLetterOrDigit(last) || last == '_';
        }

        /// <summary>
        /// The first item of a bracketed list, which has to stay with its opening bracket.
        /// </summary>
        private static bool FollowsOpenBracket(StringBuilder builder)
        {
            return builder.Length > 0 && builder[builder.Length - 1] == '(';
        }

        /// <summary>
        /// A string, a quoted identifier, a bracketed name or a comment, none of which says
        /// anything to the formatter.
        /// </summary>
        private static bool IsLiteral(string token)
        {
            if (token.Length == 0)
                return false;
            char first = token[0];
            // Tokens that open with a quote, a bracket or a comment marker are only ever made by
            // the literal branches of Tokenise.
            return first == '\'' || first == '"' || first == '`' || first == '['
                || token.StartsWith("--", StringComparison.Ordinal)
                || token.StartsWith("/*", StringComparison.Ordinal);
        }

        /// <summary>
        /// Splits SQL into words, punctuation and literals. A doubled quote stays inside its
        /// literal (<c>'it''s'</c>), and a block comment ends at its first <c>*/</c>.
        /// </summary>
        private static List<string> Tokenise(string sql)
        {
            List<string> tokens = new List<string>();
            StringBuilder word = new StringBuilder();

            void FlushWord()
            {
                if (word.Length > 0)
                {
                    tokens.Add(word.ToString());
                    word.Length = 0;
                }
            }

            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];

                if (c == '\'' || c == '"' || c == '`')
                {
                    // A prefix written against the quote, as in N'text' or E'text', stays on the
                    // literal, so no space comes between them.
                    StringBuilder literal = new StringBuilder(word.ToString());
                    word.Length = 0;
                    char quote = c;
                    literal.Append(c);
                    i++;
                    for (; i < sql.Length; i++)
                    {
                        literal.Append(sql[i]);
                        // A doubled quote is copied as two characters and the literal goes on. An
                        // unterminated literal runs to the end of the input.
                        if (sql[i] == quote)
                        {
                            if (i + 1 < sql.Length && sql[i + 1] == quote)
                                literal.Append(sql[++i]);
                            else
                                break;
                        }
                    }
                    tokens.Add(literal.ToString());
                }
                else if (c == '[')
                {
                    FlushWord();
                    StringBuilder literal = new StringBuilder();
                    // A bracketed name has no escape, so it ends at the first ']', and "[a]]b]"
                    // splits after "[a]".
                    for (; i < sql.Length; i++)
                    {
                        literal.Append(sql[i]);
                        if (sql[i] == ']')
                            break;
                    }
                    tokens.Add(literal.ToString());
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    FlushWord();
                    StringBuilder comment = new StringBuilder();
                    // The newline itself is not taken into the comment. The outer loop's i++ then
                    // steps over it.
                    while (i < sql.Length && sql[i] != '\n')
                        comment.Append(sql[i++]);
                    // The '\r' of a CRLF line is stripped, so a comment never carries it into the
                    // output.
                    tokens.Add(comment.ToString().TrimEnd('\r'));
                }
                else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    FlushWord();
                    StringBuilder comment = new StringBuilder();
                    for (; i < sql.Length; i++)
                    {
                        comment.Append(sql[i]);
                        if (sql[i] == '/' && comment.Length > 3 && sql[i - 1] == '*')
                            break;
                    }
                    tokens.Add(comment.ToString());
                }
                else if (c == '(' || c == ')' || c == ',')
                {
                    FlushWord();
                    tokens.Add(c.ToString());
                }
                else if (char.IsWhiteSpace(c))
                {
                    FlushWord();
                }
                else
                {
                    word.Append(c);
                }
            }
            FlushWord();
            return tokens;
        }

        /// <summary>
        /// "UNION ALL" sits before "UNION" so the longer phrase is tried first. MatchClause returns
        /// the first match it finds.
        /// </summary>
        private static readonly string[] MajorClauses = new string[] {
            "SELECT", "FROM", "WHERE", "GROUP BY", "HAVING", "ORDER BY",
            "UNION ALL", "UNION", "LIMIT"
        };

        /// <summary>Longer phrases first, so "left outer join" is taken whole.</summary>
        private static readonly string[] JoinClauses = new string[] {
            "LEFT OUTER JOIN", "RIGHT OUTER JOIN", "FULL OUTER JOIN",
            "LEFT JOIN", "RIGHT JOIN", "INNER JOIN", "CROSS JOIN", "FULL JOIN",
            "JOIN", "ON", "AND", "OR"
        };
    }
}
