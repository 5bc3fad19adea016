namespace BrareLor.Viewer.Shims
{
    /// <summary>
    /// Integer Min, Max and Clamp; net48 has Math.Min and Math.Max but no Math.Clamp.
    /// </summary>
    internal static class MathCompat
    {
        public static int Min(int left, int right)
        {
            return left < right ? left : right;
        }

        public static int Max(int left, int right)
        {
            return left > right ? left : right;
        }

        /// <summary>
        /// Assumes min &lt;= max, like Core's copy; a value below min gives min without checking max.
        /// </summary>
        public static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            return value > max ? max : value;
        }
    }
}
