using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace QuaroFen.Tortenix.Workbench.Core.Utilities
{
    internal static class Extensions
    {
        /// <summary>
        /// The text of the value's [Description], or its name when it has none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field?.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute;
            return attribute?.Description ?? value.ToString();
        }

        /// <summary>
        /// Upper-case hex digits, two per byte, separated by spaces when asked: "9A 01" or "9A01".
        /// </summary>
        public static string ToHexString(this IEnumerable<byte> bytes, bool withSpaces = false)
        {
            return string.Join(withSpaces ? " " : string.Empty, bytes.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Reads hex digits, ignoring white space: "FF 9a01" gives FF 9A 01.
        /// </summary>
        public static byte[] HexStringToByteArray(this string hex)
        {
            return Convert.FromHexString(string.Concat(hex.Where(c => !char.IsWhiteSpace(c))));
        }

        /// <summary>
        /// Runs the action, and again after each failure, up to the given number of retries; the
        /// last failure is thrown.
        /// </summary>
        public static void ExecuteWithRetries(this Action action, int retries, int delayMs)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception) when (attempt < retries)
                {
                    Thread.Sleep(delayMs);
                }
            }
        }
    }
}
