/*
 * Decides whether license requirements are met and builds the license-expression strings those
 * checks use. The instrument-based methods ask the hardware resource to reconnect when it reports
 * not connected, read its ExtOptions text as the installed-license list, and pass that list to the
 * string overload of IsValid. That overload does plain substring tests, with a few wildcard forms.
 * CreateFeatureString and CombineFeatureString produce expressions in which '|' separates
 * alternatives, '&' joins requirements and parentheses group them. Prepare expands the '&-'
 * shorthand that CreateFeatureString can emit, and Evaluate hands an expression to LicenseChecker
 * to parse and test against the installed list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SignalStudio
{
    public class FeatureMethods
    {
        private static Func<string, bool> pc;
        private static Func<string, bool> pe;

        /// <summary>
        /// Returns the installed-license text. When the resource is not connected it first asks for
        /// a reconnect, and the text is read afterwards whatever that reconnect did.
        /// </summary>
        public static string GetInstalledLicenses(Instrument instrument)
        {
            if (!instrument.HardwareResource.Connected)
            {
                instrument.HardwareResource.UpdateConnection(instrument);
            }
            string extOptions = instrument.HardwareResource.ExtOptions;
            return extOptions;
        }

        /// <summary>
        /// Throws InvalidLicenseException when IsValid rejects the feature text. A null or empty
        /// text passes, because IsValid accepts it.
        /// </summary>
        public static void Check(Instrument instrument, string text)
        {
            if (!IsValid(instrument, text))
            {
                throw new InvalidLicenseException("Feature not supported");
            }
        }

        public static bool IsValid(Instrument instrument, string text)
        {
            // An empty requirement counts as met, and the instrument is not touched in that case.
            if (string.IsNullOrEmpty(text))
            {
                return true;
            }
            if (!instrument.HardwareResource.Connected)
            {
                instrument.HardwareResource.UpdateConnection(instrument);
            }
            string extOptions = instrument.HardwareResource.ExtOptions;
            return IsValid(extOptions, text);
        }

        /// <summary>
        /// Tests a feature text against the installed-license list by substring search. It tries,
        /// in order, two blanket licenses, then the exact text, then the '-~' wildcard expansions.
        /// text must not be null, since its Length is read.
        /// </summary>
        public static bool IsValid(string installedExternalLicenses, string text)
        {
            // The prefix defaults to a fixed literal. It is replaced by everything before the
            // first '-' when text has at least 6 characters and the dash is not at index 0; for
            // example "AB1234-Q7" gives the prefix "AB1234".
            string licenseVSAPrefix = "N7699A";
            if (text.Length >= 6)
            {
                int value = text.IndexOf('-');
                if (value > 0)
                {
                    licenseVSAPrefix = text.Substring(0, value);
                }
            }
            // A blanket wideband license, or a trial license for the same prefix, satisfies any
            // feature text.
            if (installedExternalLicenses.Contains("N7699A-D") || installedExternalLicenses.Contains(licenseVSAPrefix + "-TRL"))
            {
                return true;
            }
            // The prefix followed by EMBC, with or without the -TRL suffix, also satisfies any
            // feature text.
            if (installedExternalLicenses.Contains(licenseVSAPrefix + "EMBC") || installedExternalLicenses.Contains(licenseVSAPrefix + "EMBC-TRL"))
            {
                return true;
            }
            if (text.Length >= 6)
            {
                string licenseVSAEMC = "N7699A-D##";
                // A text exactly as long as the 10-character template and ending in "??" loses
                // those two characters. So "AB1234-Q??" is searched as "AB1234-Q" and matches any
                // installed entry containing it.
                if (text.Length == licenseVSAEMC.Length && text.EndsWith("??", StringComparison.Ordinal))
                {
                    text = text.Substring(0, licenseVSAEMC.Length - 2);
                }
                if (installedExternalLicenses.IndexOf(text) >= 0)
                {
                    return true;
                }
                // When "-~" appears after index 0, every '~' is replaced first by each digit 0 to
                // 9 and then by each letter A to D, and any resulting string found in the list is
                // accepted. For example, "AB1234-~X" tries "AB1234-0X" through "AB1234-9X", then
                // "AB1234-AX" through "AB1234-DX".
                if (text.IndexOf("-~") > 0)
                {
                    for (int i = 0; i <= 9; i++)
                    {
                        string newstr = text.Replace('~', (char)('0' + i));
                        if (installedExternalLicenses.IndexOf(newstr) >= 0)
                        {
                            return true;
                        }
                    }
                    for (int i = 0; i < 4; i++)
                    {
                        string newstr = text.Replace('~', (char)('A' + i));
                        if (installedExternalLicenses.IndexOf(newstr) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds one '|'-separated expression from the non-empty feature names. It holds fixed
        /// alternatives, a trial alternative for the first feature's 6-character prefix, and a
        /// parenthesised '&amp;' group that starts with that prefix's "-~??" wildcard and then adds
        /// each feature. Null input, or input with no non-empty entry, gives an empty string.
        /// </summary>
        public static string CreateFeatureString(params string[] inputFeature)
        {
            //---划定两种类型的license:
            //---1.相同产品类型不同频率，如N7614S-250##
            //---2.不同产品类型
            if (inputFeature == null)
            {
                return string.Empty;
            }
            string[] featureArray = inputFeature.Where(x => !string.IsNullOrEmpty(x)).ToArray();
            if (featureArray.Length == 0)
            {
                return string.Empty;
            }
            // Each remaining name needs at least 8 characters, because the loop takes its first 8
            // characters. A shorter one throws ArgumentOutOfRangeException.
            if (featureArray.Any(x => x.Length < 8))
            {
                throw new ArgumentOutOfRangeException("feature");
            }

            // Only the first feature's 6-character prefix feeds the trial and wildcard entries;
            // features with other prefixes still join the group below.
            string licenseVSAPrefix = featureArray[0].Substring(0, 6);
            string licenseVSATrial = licenseVSAPrefix + "-TRL";
            string licenseVSAEMC = licenseVSAPrefix + "-~??";
            string licenseVSAEMCWideband = "N7699A-D##";
            StringBuilder stringBuilder = new StringBuilder();
            //if contain duplicated license, combine will incur traceback
            stringBuilder.AppendFormat("{0}|{1}|", licenseVSAEMCWideband, licenseVSATrial);
            stringBuilder.Append("(");
            string previousLicensePrefix = licenseVSAPrefix;
            stringBuilder.Append(licenseVSAEMC);
            for (int i = 0; i < featureArray.Length; i++)
            {
                // Names longer than 10 characters go into the group whole, in parentheses, and
                // shorter ones are cut to their first 8 characters plus "??". With prefix
                // "AB1234", "AB1234-45" becomes "AB1234-4??", and since its prefix matches the
                // previous one it shrinks to "-4??", appended as "&-4??" for Prepare to expand. A
                // following "CD5678-12" becomes "&CD5678-1??" and makes CD5678 the previous
                // prefix.
                string current = string.Format("({0})", featureArray[i]);
                string currentLicenseVSAEMC = featureArray[i].Substring(0, 8) + "??";
                if (featureArray[i].Length <= 10)
                {
                    current = currentLicenseVSAEMC;
                    string currentLicensePrefix = featureArray[i].Substring(0, 6);
                    if (previousLicensePrefix == currentLicensePrefix)
                    {
                        current = featureArray[i].Substring(6, 2) + "??";
                    }
                    previousLicensePrefix = currentLicensePrefix;
                }

                // A name whose cut form equals the group's own "-~??" wildcard is left out, since
                // the group already starts with it.
                if (licenseVSAEMC != currentLicenseVSAEMC)
                {
                    stringBuilder.Append("&");
                    stringBuilder.Append(current);
                }
            }
            stringBuilder.Append(")");
            //always enable hw & fw license to prevent mis operation
            string result = "N7699A-D##|N7614EMBC|N7614EMBC-TRL|(N7614B-???&N7614EMIC)" + "|" + stringBuilder.ToString();
            // Splitting on '|' and dropping duplicates keeps a piece found in both the fixed
            // string and the built part, such as the wideband literal, from appearing twice.
            List<string> h = removeDuplicate(result.Split(new[] { '|' }).ToList());
            result = h[0];
            // The pieces are rejoined with '|', the first one without a separator. IndexOf finds
            // each item's own position because the list no longer holds duplicates.
            foreach (var item in h)
            {
                var index = h.IndexOf(item);
                if (index == 0)
                {
                    continue;
                }
                else
                {
                    result = result + '|' + item;
                }
            }

            return result;
        }
        /// <summary>
        /// Empties the given list and refills it from a HashSet of its contents, so each distinct
        /// string appears once. The same list instance is returned.
        /// </summary>
        private static List<string> removeDuplicate(List<string> h)
        {
            HashSet<string> hs = new HashSet<string>(h);
            h.Clear();
            h.AddRange(hs);
            return h;
        }

        /// <summary>
        /// Joins two license expressions as "(first)&amp;(second)", both trimmed. When one is null
        /// or empty it returns the other, and when either already contains the other as a substring
        /// it returns the containing one. If first holds a three-digit code that does not start
        /// with "76", everything from the '|' before that code onward is dropped first.
        /// </summary>
        public static string CombineFeatureString(string first, string second, Log logger)
        {
            //合并前的second一定是无括号字符，这在FeatureManager.CreateFeatureString()里已经处理（除了“飞天外面的括号”以外）
            if (string.IsNullOrEmpty(first))
            {
                return second;
            }
            if (string.IsNullOrEmpty(second))
            {
                return first;
            }
            first = first.Trim();
            second = second.Trim();
            if (first.IndexOf(second) >= 0)
            {
                return first;
            }
            if (second.IndexOf(first) >= 0)
            {
                return second;
            }

            //因为N7623B的授权实在cp之中嵌套有飞天，所以合并飞天前需去掉cp授权外面的
            if (first.Contains("N7623B"))
            {
                return AddBracelet(first) + "&" + AddBracelet(second);
            }

            //增加对老授权N7614B-MG3 N7614B-BBA格式的支持
            Regex re = new Regex("[0-9][0-9][0-9]");
            bool isLagecyLicense = false;
            int start = 0;
            Match match = null;
            //一直until匹配到N7614B-??3格式的授权
            while (true)
            {
                match = re.Match(first, start);
                if (!match.Value.StartsWith("76"))
                {
                    break;
                }
                start = match.Index + match.Value.Length;
            }
            // A non-empty match marks the legacy format, and start becomes that match's position.
            if (!String.IsNullOrEmpty(match.Value))
            {
                start = match.Index;
                isLagecyLicense = true;
            }
            //若是老授权，则需要去掉waveform license中的N76xxB-??3
            if (isLagecyLicense)
            {
                // Cuts first at the last '|' before the legacy code. For example, "(A)|XY7614-123"
                // skips "761", stops at "123", finds '|' at index 3 and keeps "(A)". If that '|'
                // is at index 0 or absent, first is kept whole.
                int firstIndex = first.Substring(0, start).LastIndexOf('|');
                if (firstIndex > 0)
                {
                    string firstTemp = first.Substring(0, firstIndex);
                    // The kept part must have balanced parentheses. Otherwise both expressions are
                    // logged when a logger is given, and InvalidLicenseException is thrown.
                    int braceSign = 0;
                    for (int i = 0; i < firstTemp.Length; i++)
                    {
                        if (firstTemp[i] == '(')
                        {
                            braceSign++;
                            continue;
                        }
                        if (firstTemp[i] == ')')
                        {
                            braceSign--;
                        }
                    }
                    if (braceSign != 0)
                    {
                        if (logger != null)
                        {
                            logger.WriteLine(System.Diagnostics.TraceLevel.Error, "Waveform lagecy license process error.");
                            logger.WriteLine(System.Diagnostics.TraceLevel.Error, string.Format("Original waveform license--{0}; N7614 feature license--{1}.", first, second));
                        }
                        throw new InvalidLicenseException(string.Format("Original waveform license--{0}; N7614 feature license--{1}.", first, second));
                    }
                    //waveform license of lagecy mode should support both N7614Bxxx and N7614Bxx in Fuction manager.
                    //N7614B-MG3|(N7614B-AD3&N7614B-P03&N7614EMBC)
                    first = firstTemp;
                }
            }
            return AddBracelet(first) + "&" + AddBracelet(second);
        }

        /// <summary>
        /// Wraps s in parentheses unless one pair already encloses the whole string. The depth
        /// starts at 1 for the leading '(' and is tracked over the inner characters; reaching 0
        /// before the last character means the first pair closes early. "(A&amp;B)" is returned as
        /// is, while "(A)&amp;(B)" becomes "((A)&amp;(B))" and "A|B" becomes "(A|B)". s must be
        /// non-empty, since s[0] is read.
        /// </summary>
        private static string AddBracelet(string s)
        {
            //考虑到授权较长的情况，防止授权被添加多余的括号（括号是是成对的）
            bool addBracelet = true;
            if (s[0] == '(')
            {
                addBracelet = false;
                int sum = 1;
                for (int i = 1; i < s.Length - 1; i++)
                {
                    if (s[i] == '(')
                    {
                        sum += 1;
                    }
                    else if (s[i] == ')')
                    {
                        sum -= 1;
                    }
                    if (sum == 0)
                    {
                        addBracelet = true;
                    }
                }
            }
            if (!addBracelet) return s;
            return string.Format("({0})", s); ;
        }

        /// <summary>
        /// Parses the whole expression, indices 0 to Length-1, into a node tree. It then runs
        /// MakeFullName on that node with null as the second argument and evaluates the node
        /// against the installed list; the tree must exist before the other two calls, which take
        /// its node.
        /// </summary>
        public static bool Evaluate(string installedExternalLicenses, string s)
        {
            //当license为null或empty string即返回true
            if (string.IsNullOrEmpty(s))
            {
                return true;
            }
            int length = s.Length;
            LicenseChecker.Node node = LicenseChecker.CreateBinTree(s, 0, length - 1);
            LicenseChecker.MakeFullName(node, null);
            return LicenseChecker.DoEvaluate(installedExternalLicenses, node);
        }

        /// <summary>
        /// Expands the shorthand where '&amp;' or '|' is directly followed by '-', by inserting the
        /// prefix that stands before the preceding dash. In "(AB1234-~??&amp;-4??)" the "&amp;-" is
        /// at 11 and the dash before it is at 7. The nearest bracket, operator or space before that
        /// dash is '(' at 0, so "AB1234" is inserted, giving "(AB1234-~??&amp;AB1234-4??)". Each
        /// pass handles the later of the first "&amp;-" and first "|-", and the loop repeats until
        /// neither occurs.
        /// </summary>
        public static string Prepare(string s)
        {
            for (int i = Math.Max(s.IndexOf("&-"), s.IndexOf("|-")); i > 0; i = Math.Max(s.IndexOf("&-"), s.IndexOf("|-")))
            {
                int j = s.LastIndexOf("-", i);
                // The loop stops without expanding when no dash precedes the operator, or when the
                // prefix would be shorter than two characters; any remaining shorthand is then
                // left as is.
                if (j <= 0)
                {
                    break;
                }
                int start = s.LastIndexOfAny("()|& ".ToCharArray(), j);
                start = ((start < 0) ? 0 : (start + 1));
                if (start >= j - 1)
                {
                    break;
                }
                string value = s.Substring(start, j - start);
                s = s.Substring(0, i + 1) + value + s.Substring(i + 1);
            }
            return s;
        }



    }

}
