/*
 * Option values describing how a lookup matches text, which query form it uses and how it sorts.
 */
namespace BrareLor.Core;

public enum LookupMatchMode
{
    Exact,
    Contains,
    StartsWith,
}

public enum LookupQueryMode
{
    Simple,
    Advanced,
}

public enum LookupSortDirection
{
    Ascending,
    Descending,
}
