/*
 * Gates add-in calls on a fixed expiry date: RunIfValid runs the delegate only while local time is
 * before that date, and otherwise throws.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;

namespace obdanor.addin
{
    public static class License
    {
        private static readonly DateTime ExpiryDate = new DateTime(2026, 8, 30);
        /// <summary>
        /// Compares against local DateTime.Now, so the cutoff follows the machine's clock and time
        /// zone.
        /// </summary>
        public static bool IsExpired => DateTime.Now > ExpiryDate;

        public static T RunIfValid<T>(Func<T> func)
        {
            // Throws before invoking func, so the wrapped work never starts once expired.
            if (IsExpired)
                throw new InvalidOperationException("Please contact SOLNORIA Support as this add-in is expired");
            
            return func();
        }
    }
}
