/*
 * Holds one row of string values by column position, returning an empty string for any position
 * outside the row.
 */
using System.Collections.Generic;

namespace BrareLor.Viewer;

public sealed class ResultRow
{
    private readonly IReadOnlyList<string> _values;

    public ResultRow(IReadOnlyList<string> values)
    {
        _values = values;
    }

    public string this[int index]
    {
        get
        {
            if (index < 0 || index >= _values.Count)
            {
                return string.Empty;
            }

            return _values[index];
        }
    }
}
