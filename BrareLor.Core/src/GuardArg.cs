using System.Runtime.CompilerServices;

namespace BrareLor.Core;

internal static class GuardArg
{
    /// <summary>Throws <see cref="ArgumentNullException"/> naming the argument when it is null.</summary>
    public static void ThrowIfNull(object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
    {
        if (argument is null)
            throw new ArgumentNullException(paramName);
    }
}
