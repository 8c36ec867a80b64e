/*
 * Provides the static string cleaners that the serializable model setters call. Identifier-like
 * text is trimmed and its white-space characters are turned into underscores. Descriptions are
 * flattened to single-spaced text with some punctuation removed and a few patterns rewritten by
 * regex. Normalize and NormalizeEnumString map null or blank input to "UNKN_MNEMO",
 * NormalizeGroupName maps null to an empty string, and NormalizeDescString maps null to
 * "UNKN_DESC".
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace svdtoxmllib
{
    public class StringNormalizator
    {
        /*
         * Strip string from beginning and end white space and replace white spaces in the string by underscore
         * Example "  LCD CTRL1 regists  er "  to "LCD_CTRL1_regists__er"
         * Optionally it can convert it to upper case
         */
        public static string Normalize(string v, bool UpperCase)
        {
            if (v != null)
            {
                v = v.Trim().Replace(' ', '_').Replace('\t', '_').Replace('\n', '_').Replace('\r', '_');
                if (UpperCase)
                {
                    v = v.ToUpper();
                }

                while (v.Contains("  "))
                {
                    v = v.Replace("  ", " ");
                }
                // Input that is blank after trimming gets the placeholder, so "   " becomes
                // "UNKN_MNEMO" instead of an empty name.
                if (v == "")
                {
                    v = "UNKN_MNEMO";
                }
                return v;
            }
            else
            {
                return "UNKN_MNEMO";
            }
        }

        /// <summary>
        /// Blank text stays an empty string here, unlike Normalize, and case is left as given. For
        /// example, " Timer A " becomes "Timer_A".
        /// </summary>
        public static string NormalizeGroupName(string v)
        {
            if (v != null)
            {
                v = v.Trim().Replace(' ', '_').Replace('\t', '_').Replace('\n', '_').Replace('\r', '_');
                while (v.Contains("  "))
                {
                    v = v.Replace("  ", " ");
                }
                return v;
            }
            else
            {
                return "";
            }
        }

        public static string NormalizeEnumString(string v)
        {
            if (v != null)
            {
                // Commas turn into spaces, not underscores. So "A,B" becomes "A B", while "New
                // Val" becomes "New_Val".
                v = v.Trim().Replace(' ', '_').Replace('\t', '_').Replace('\n', '_').Replace('\r', '_').Replace(',', ' ');

                while (v.Contains("  "))
                {
                    v = v.Replace("  ", " ");
                }
                if (v == "")
                {
                    v = "UNKN_MNEMO";
                }
                return v;
            }
            else
            {
                return "UNKN_MNEMO";
            }
        }

        public static string NormalizeDescString(string v)
        {
            if (v != null)
            {
                // An input of exactly one space skips this step and comes back as " ".
                if (v != " ")
                {
                    // Tabs, line breaks, quotes, commas and semicolons all become spaces, and the
                    // loop below collapses the runs. For example, "Bit\t\"A\";  set" ends as "Bit
                    // A set".
                    v = v.Trim().Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ').Replace('\"', ' ').Replace(',', ' ').Replace(';', ' ');
                }
                while (v.Contains("  "))
                {
                    v = v.Replace("  ", " ");
                }
                // Replace 8'b 01101101 to 8'b01101101.
                Regex regex = new Regex(@"(\d+'b)\s+([01]+)");
                v = regex.Replace(v, "$1$2");
                // Joins a hex prefix to its digits and puts an L in front: "0x 1F" becomes
                // "L0x1F".
                var replacementRegex = new Regex(@"(0x)\s+([0-9a-fA-F]+)");
                v = replacementRegex.Replace(v, "L$1$2");
                // Turns hyphens after "write" or "read" into one space and keeps the word's case.
                // For example, "Write-1" becomes "Write 1".
                var writeReadRegex = new Regex(@"([Ww][Rr][Ii][Tt][Ee]|[Rr][Ee][Aa][Dd])-+([0-9])+");
                v = writeReadRegex.Replace(v, "$1 $2");
                return v;
            }
            else
            {
                return "UNKN_DESC";
            }

        }
    }
}
