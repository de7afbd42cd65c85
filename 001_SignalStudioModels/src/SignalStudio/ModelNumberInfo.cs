/*
 * Sorts instrument model-number strings into families through static, stateless predicates that
 * return bool and never throw on null. Exact-model checks use string equality, which is ordinal
 * and case-sensitive, so null simply yields false. Family checks match ordinal prefixes or regular
 * expressions and test for null first. IsSG is built from three narrower checks, so changing those
 * changes it too.
 */
using System;
using System.Text.RegularExpressions;

namespace SignalStudio
{
    public class ModelNumberInfo
    {
        #region Supported MXG Model Numbers
        public const string N5182B = "N5182B";
        public const string N5172B = "N5172B";
        public const string N5166B = "N5166B";
        public const string N5182A = "N5182A";
        #endregion

        #region Supported ESG/PSG Model Numbers
        public const string E4438C = "E4438C";
        public const string E8267D = "E8267D";
        public const string N5106 = "N5106";
        #endregion

        #region Supported AWG Model Numbers
        public const string M8190A = "M8190A";
        public const string M8195 = "M8195";
        public const string E6607 = "E6607";
        public const string E6630 = "E6630";
        public const string E6640 = "E6640";
        public const string Awg33522 = "33522";
        public const string Awg33622 = "33622";
        #endregion

        #region Supported Analyzer Model Numbers
        public const string N9010 = "N9010";
        public const string N9020 = "N9020";
        public const string N9030 = "N9030";
        public const string N9040 = "N9040";
        public const string N9041 = "N9041";
        #endregion

        /// <summary>
        /// True for E4438C, E8267D, N5182B, N5172B, N5166B and N5182A; N5106 is not included, since
        /// only IsPxb accepts it.
        /// </summary>
        public static bool IsSG(string modelNumber)
        {
            return IsEsgPsg(modelNumber) || IsMxgB(modelNumber) || IsMxgA(modelNumber);
        }

        public static bool IsEsg(string modelNumber)
        {
            // Exact match only, so "e4438c" or "E4438C-1" returns false.
            return modelNumber == E4438C;
        }

        public static bool IsEsgPsg(string modelNumber)
        {
            return (modelNumber == E4438C) || (modelNumber == E8267D);
        }

        public static bool IsMxgB(string modelNumber)
        {
            return (modelNumber == N5182B) || (modelNumber == N5172B) || (modelNumber == N5166B);
        }

        /// <summary>
        /// Accepts the same set as IsMxgB plus the one value accepted by IsMxgA.
        /// </summary>
        public static bool IsMxg(string modelNumber)
        {
            return (modelNumber == N5182B) || (modelNumber == N5172B) || (modelNumber == N5166B) || (modelNumber == N5182A);
        }

        public static bool IsMxgA(string modelNumber)
        {
            return modelNumber == N5182A;
        }

        public static bool IsPxb(string modelNumber)
        {
            // A prefix match, so suffixed models such as "N5106A" are accepted; the null test
            // short-circuits before StartsWith.
            return (modelNumber != null) && modelNumber.StartsWith(N5106, StringComparison.Ordinal);
        }

        public static bool IsExtExm(string modelNumber)
        {
            if (modelNumber == null)
            {
                return false;
            }
            return modelNumber.StartsWith(E6607, StringComparison.Ordinal) ||
                            modelNumber.StartsWith(E6630, StringComparison.Ordinal) ||
                            modelNumber.StartsWith(E6640, StringComparison.Ordinal);
        }

        public static bool IsAwg(string modelNumber)
        {
            if (modelNumber == null)
            {
                return false;
            }
            // Requires 33, then 5 or 6, two digits and one letter A–G: "33522B" and "33622A"
            // match, but "33522H" and the bare Awg33522 value "33522" do not.
            return Regex.IsMatch(modelNumber, @"^33(5|6)\d\d[A-G]$");
        }

        public static bool IsAwg33522(string modelNumber)
        {
            if (modelNumber == null)
            {
                return false;
            }
            return Regex.IsMatch(modelNumber, @"^335\d\d[A-G]$");
        }

        public static bool IsAwg33622(string modelNumber)
        {
            if (modelNumber == null)
            {
                return false;
            }
            return Regex.IsMatch(modelNumber, @"^336\d\d[A-G]$");
        }

        public static bool IsAxieAwg(string modelNumber)
        {
            return modelNumber == M8190A;
        }

        public static bool IsSA(string modelNumber)
        {
            if (modelNumber == null)
            {
                return false;
            }

            // ToUpper uses the current culture, and Contains searches anywhere, so "n90xa" or
            // "XN90XA" is accepted.
            if (modelNumber.ToUpper().Contains("90XA"))
                return true;

            // N9041
            if (modelNumber.ToUpper().Contains("9041"))
                return true;

            // Unlike the checks above, this is case-sensitive; the second pattern has no end
            // anchor, so any string starting with N90 and two digits passes, e.g. "N9030B" or
            // "N9020-X".
            return (Regex.IsMatch(modelNumber, @"^N90\d\d[A-G]$")) || (Regex.IsMatch(modelNumber, @"^N90\d\d"));
        }
    }
}
