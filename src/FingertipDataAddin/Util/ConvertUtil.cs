/*
 * Converts a 1-based column number to Excel's letter name, a base-26 numbering without a zero
 * digit, and rejects numbers below 1.
 */
using System;

namespace FingertipDataAddin.Util
{
    public static class ConvertUtil
    {
        /// <summary>
        /// 1 gives "A", 26 gives "Z", 27 gives "AA".
        /// </summary>
        public static string ToExcelColumnName(int column)
        {
            if (column < 1)
                throw new ArgumentOutOfRangeException("column", ObleRen.Resource.FingertipResource.ConvertUtil_ToExcelColumnName_MustBePositive);
            string name = string.Empty;
            while (column > 0)
            {
                // Subtracting 1 maps 1..26 onto A..Z. For 28: remainder 1 gives B, column becomes
                // 1, then remainder 0 gives A, so AB.
                int remainder = (column - 1) % 26;
                name = (char)('A' + remainder) + name;
                column = (column - 1) / 26;
            }
            return name;
        }
    }
}
