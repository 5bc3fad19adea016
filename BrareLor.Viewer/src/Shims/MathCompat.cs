using System;
using BrareLor.Core;

namespace BrareLor.Viewer.Shims
{
    /// <summary>
    /// Integer Min, Max and Clamp; net48 has Math.Min and Math.Max but no Math.Clamp, which Core's
    /// polyfill gives.
    /// </summary>
    internal static class MathCompat
    {
        public static int Min(int left, int right)
        {
            return Math.Min(left, right);
        }

        public static int Max(int left, int right)
        {
            return Math.Max(left, right);
        }

        /// <summary>
        /// Assumes min &lt;= max; a value below min gives min without checking max.
        /// </summary>
        public static int Clamp(int value, int min, int max)
        {
            return FrameworkPolyfills.Clamp(value, min, max);
        }
    }
}
