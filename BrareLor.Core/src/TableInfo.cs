using System;

namespace BrareLor.Core
{
    /// <summary>
    /// A lookup source candidate discovered in a database: a real table or a view, so a profile
    /// can target a VIEW just like a TABLE.
    /// </summary>
    public sealed record TableInfo(string Name, string Schema, string SourceType = "table")
    {
        /// <summary>
        /// Only the bare name is returned, without the schema, so list displays show just the table
        /// or view name.
        /// </summary>
        public override string ToString() => Name;

        /// <summary>True when this source is a view rather than a base table.</summary>
        public bool IsView => string.Equals(SourceType, "view", StringComparison.OrdinalIgnoreCase);
    }
}
