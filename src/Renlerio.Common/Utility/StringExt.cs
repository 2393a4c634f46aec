/*
 * String helpers for checking URL suffixes, comparing names loosely and splitting text into
 * fixed-size chunks.
 */
using System;
using System.Collections.Generic;

namespace Renlerio.Common.Utility
{
    public static class StringExt
    {
        // Ignores case and a trailing slash.
        public static bool EndsWith(string value, string suffix)
        {
            // Only the value's trailing slashes are trimmed, not the suffix's, and a null value
            // returns false.
            return value != null && value.TrimSlash().EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
        }

        public static string TrimSlash(this string value)
        {
            // Removes every trailing slash, not just one; calling it on null throws.
            return value.TrimEnd('/');
        }

        // Ignores case, white space and periods, as CRM and Windows spell time zone names differently.
        public static bool AreEqual(this string value, string other)
        {
            // "U.S. Eastern" and "us eastern" both normalize to "USEastern" and compare equal; a
            // null on either side gives false, even when both are null.
            return value != null && other != null && string.Equals(normalize(value), normalize(other), StringComparison.OrdinalIgnoreCase);
        }

        public static string[] Split(this string value, int chunkSize)
        {
            var chunks = new List<string>();
            // The last chunk takes the remainder: 10 characters with chunkSize 4 give lengths 4, 4
            // and 2, and an empty string gives an empty array.
            for (var start = 0; start < value.Length; start += chunkSize)
                chunks.Add(value.Substring(start, Math.Min(chunkSize, value.Length - start)));
            return chunks.ToArray();
        }

        private static string normalize(string value)
        {
            return value.Replace(" ", string.Empty).Replace(".", string.Empty);
        }
    }
}
