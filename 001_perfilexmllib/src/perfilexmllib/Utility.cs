using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace perfilexmllib
{
    /// <summary>
    /// Text helpers for the descriptions of fields and of their values.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// A state in a description is a key and a colon at the start of a word: "0:", "0x1F:" or
        /// "0b01:", but not "10:30". The digit counts keep every key within a ulong.
        /// </summary>
        private static readonly Regex mStateRegex = new Regex(@"(?<![\w.:])(?:0[xX](?<hex>[0-9A-Fa-f]{1,16})|0[bB](?<bin>[01]{1,64})|(?<dec>[0-9]{1,19}))\s*:(?![0-9])", RegexOptions.CultureInvariant);

        /// <summary>
        /// A sentence ends at a dot that is followed by white space or by the end of the text, so
        /// "1.5 V" stays whole.
        /// </summary>
        private static readonly Regex mSentenceEndRegex = new Regex(@"\.(?=\s|$)", RegexOptions.CultureInvariant);

        /// <summary>
        /// What a comma inside an entry's text becomes.
        /// </summary>
        private const string CommaPlaceholder = " ";

        /// <summary>
        /// In a list joined with commas, a comma that is followed by white space belongs to the
        /// text of an entry. It gives way to the placeholder, so the list splits on its commas
        /// into exactly its entries: "Low, slow,High" becomes "Low slow,High".
        /// </summary>
        public static void ReplaceCommasWithPlaceholder(ref string text)
        {
            text = Regex.Replace(text, @",\s+", CommaPlaceholder);
        }

        /// <summary>
        /// Returns the text up to the end of its first sentence, without the dot. With
        /// cutBeforeStates, the text also ends where a list of states begins, since those are
        /// shown as the field's values: "Parity selection 0: Even parity" gives "Parity
        /// selection".
        /// </summary>
        public static string GetFirstSentenceFromString(string text, bool cutBeforeStates)
        {
            if (cutBeforeStates)
            {
                Match state = mStateRegex.Match(text);
                if (state.Success)
                    text = text.Substring(0, state.Index);
            }
            Match end = mSentenceEndRegex.Match(text);
            if (end.Success)
                text = text.Substring(0, end.Index);
            return text.Trim();
        }

        /// <summary>
        /// Keeps a text within width characters: a longer text is cut at the last space that
        /// keeps it within the width, or at the width itself when there is no such space.
        /// </summary>
        public static string CutSentences(string text, int width)
        {
            if (width <= 0)
                return "";
            if (text.Length <= width)
                return text;
            int cut = text.LastIndexOf(' ', width);
            return (cut > 0 ? text.Substring(0, cut) : text.Substring(0, width)).TrimEnd();
        }

        /// <summary>
        /// Tells whether a description lists states, such as "0: Even parity 1: Odd parity".
        /// </summary>
        public static bool DoesDescriptionContainStates(ref string description)
        {
            return mStateRegex.IsMatch(description);
        }

        /// <summary>
        /// Returns the states that a description lists, as key and text pairs, in the order of the
        /// description. Each text runs up to the next key. Keys that do not fit in width bits are
        /// left out. Keys such as 00, 01, 10 and 11, all of one length and of the digits 0 and 1
        /// only, count in binary.
        /// </summary>
        public static List<KeyValuePair<ulong, string>> ExtractStatesFromDescription(string description, int width)
        {
            List<KeyValuePair<ulong, string>> states = new List<KeyValuePair<ulong, string>>();
            MatchCollection matches = mStateRegex.Matches(description);

            bool binary = matches.Count > 0;
            foreach (Match match in matches)
            {
                string dec = match.Groups["dec"].Value;
                binary &= dec.Length > 1 && dec.Length == matches[0].Groups["dec"].Value.Length && dec.Trim('0', '1') == "";
            }

            for (int i = 0; i < matches.Count; i++)
            {
                Match match = matches[i];
                int start = match.Index + match.Length;
                int end = (i + 1 < matches.Count) ? matches[i + 1].Index : description.Length;
                string text = description.Substring(start, end - start).Trim().TrimEnd('.').TrimEnd();

                ulong key;
                if (match.Groups["hex"].Success)
                    key = Convert.ToUInt64(match.Groups["hex"].Value, 16);
                else if (match.Groups["bin"].Success)
                    key = Convert.ToUInt64(match.Groups["bin"].Value, 2);
                else if (binary)
                    key = Convert.ToUInt64(match.Groups["dec"].Value, 2);
                else
                    key = ulong.Parse(match.Groups["dec"].Value);

                if (width >= 64 || key < (1ul << width))
                    states.Add(new KeyValuePair<ulong, string>(key, text));
            }
            return states;
        }
    }
}
