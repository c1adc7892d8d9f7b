using System;

namespace Torritix.SupportAssist.Client.Utilities
{
    /// <summary>
    /// Extension methods for strings
    /// </summary>
    public static class StringExtension
    {
        /// <summary>
        /// Ordinal comparison that ignores case
        /// </summary>
        public static bool EqualsIgnoreCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }
    }
}
