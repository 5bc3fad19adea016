using System;
using BrareLor.Core;

namespace BrareLor.ExcelAddIn
{
    /// <summary>
    /// Where the add-in meets the license.
    /// </summary>
    /// <remarks>
    /// The result is cached for a couple of minutes, because a lookup can run
    /// on every selection change and each evaluation reads the license store.
    /// </remarks>
    internal static class LicenseGate
    {
        private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(2);
        private static readonly object Gate = new object();

        /// <summary>
        /// Null means nothing is cached; an empty string is a cached "allowed".
        /// </summary>
        private static string cachedMessage;
        private static DateTime cachedUntilUtc = DateTime.MinValue;

        /// <summary>Empty when lookups are allowed; otherwise why they are not.</summary>
        public static string Check()
        {
            // The lock is released during Evaluate, so two threads can evaluate at once; the last
            // one to finish sets the cache.
            lock (Gate)
            {
                if (cachedMessage != null && DateTime.UtcNow < cachedUntilUtc)
                {
                    return cachedMessage;
                }
            }

            string message = Evaluate();

            lock (Gate)
            {
                cachedMessage = message;
                // Never past a date boundary: the moment licences start
                // lapsing has to be picked up on the day it happens, not up
                // to a cache-lifetime later.
                DateTime now = DateTime.UtcNow;
                DateTime until = now.Add(CacheFor);
                // Example: at 23:59 UTC the two-minute expiry is cut to midnight, so the next call
                // after the date change evaluates again.
                cachedUntilUtc = until < now.Date.AddDays(1) ? until : now.Date.AddDays(1);
            }

            return message;
        }

        /// <summary>Evaluate now. Call after a key is saved so the effect is immediate.</summary>
        public static void Invalidate()
        {
            lock (Gate)
            {
                cachedMessage = null;
                cachedUntilUtc = DateTime.MinValue;
            }
        }

        private static string Evaluate()
        {
            // The manager is created for each evaluation, which is why results are cached.
            return LicenseAccess.Check(delegate
            {
                var manager = new LicenseManager(AddInSettings.SettingsDirectory, null, null, null, true);
                return manager.GetState();
            });
        }
    }
}
