using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrareLor.Core;

/// <summary>
/// Where a lookup reads from. File data and a live database answer the same question, so the
/// UI asks this interface and never learns which backend is underneath.
/// </summary>
public interface ILookupDataSource
{
    /// <summary>
    /// Callers use this to pick identifier quoting for names they pass in.
    /// </summary>
    DataSourceKind Kind { get; }

    Task<ConnectionTestResult> TestConnectionAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<TableInfo>> GetTablesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The table is expected in the quoted form that GetTablesAsync returns; a bare or schema.table
    /// name is also accepted.
    /// </summary>
    Task<IReadOnlyList<ColumnInfo>> GetColumnsAsync(string table, CancellationToken cancellationToken = default);

    /// <summary>
    /// Implementations may throw OperationCanceledException on cancellation and should report other
    /// failures as LookupException.
    /// </summary>
    Task<LookupResult> LookupAsync(LookupRequest request, CancellationToken cancellationToken = default);
}
