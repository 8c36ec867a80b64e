/*
 * Checks the text helpers that turn descriptions into per file text. They read value states from a
 * description, find where its first sentence ends, cut text to a width, and keep commas out of
 * joined state lists.
 */
using System.Collections.Generic;
using perfilexmllib;
using Xunit;

namespace tests
{
    public class UtilityTests
    {
        [Fact]
        public void ExtractStatesFromDescription_ReadsEachKeyAndItsText()
        {
            // The second argument is the field width in bits. Keys are read in the order they
            // appear, and each text ends before the next key or at a final dot.
            Assert.Equal(new[] { new KeyValuePair<ulong, string>(0, "Even parity"), new KeyValuePair<ulong, string>(1, "Odd parity") },
                Utility.ExtractStatesFromDescription("Parity selection. 0: Even parity 1: Odd parity.", 1));
            // 0x1F reads as hexadecimal 31 and 0b10 as binary 2. A width of 5 allows keys up to
            // 31.
            Assert.Equal(new ulong[] { 0x1F, 2 }, Utility.ExtractStatesFromDescription("0x1F: all 0b10: two", 5).ConvertAll(state => state.Key));
        }

        [Fact]
        public void ExtractStatesFromDescription_LeavesOutKeysBeyondTheWidth()
        {
            // With a width of 2 the largest key is 3, so "4: wrong" is left out.
            Assert.Equal(new ulong[] { 0, 3 }, Utility.ExtractStatesFromDescription("0: off 3: on 4: wrong", 2).ConvertAll(state => state.Key));
        }

        [Fact]
        public void ExtractStatesFromDescription_ReadsKeysOfOneLengthOfZerosAndOnesInBinary()
        {
            // Keys of equal length made only of 0 and 1 are read as binary, so 10 means 2 and 11
            // means 3.
            Assert.Equal(new ulong[] { 0, 1, 2, 3 }, Utility.ExtractStatesFromDescription("00: a 01: b 10: c 11: d", 2).ConvertAll(state => state.Key));
        }

        [Fact]
        public void DoesDescriptionContainStates_NeedsAKeyAtTheStartOfAWord()
        {
            // The key 2 after a word counts as a state, while the time 10:30 is expected not to.
            string states = "Mode 2: fast";
            string time = "Starts at 10:30";
            Assert.True(Utility.DoesDescriptionContainStates(ref states));
            Assert.False(Utility.DoesDescriptionContainStates(ref time));
        }

        [Fact]
        public void GetFirstSentenceFromString_EndsAtADotBeforeWhiteSpaceOrAtTheStates()
        {
            // The dot in 1.5 is followed by a digit, so only the dot before a space ends the
            // sentence.
            Assert.Equal("Sets 1.5 V", Utility.GetFirstSentenceFromString("Sets 1.5 V. Then more.", false));
            // The second argument decides whether states end the sentence. With true the text
            // stops before 0:, and with false it runs on.
            Assert.Equal("Parity selection", Utility.GetFirstSentenceFromString("Parity selection 0: Even 1: Odd", true));
            Assert.Equal("Parity selection 0: Even 1: Odd", Utility.GetFirstSentenceFromString("Parity selection 0: Even 1: Odd", false));
        }

        [Fact]
        public void CutSentences_KeepsTheTextWithinTheWidth()
        {
            // Text that fits is kept. Longer text is cut after the last word that fits, so "Write
            // one" (9 characters) stays within 11. A single word with no space is cut hard at the
            // width.
            Assert.Equal("Short", Utility.CutSentences("Short", 5));
            Assert.Equal("Write one", Utility.CutSentences("Write one to clear", 11));
            Assert.Equal("Abcde", Utility.CutSentences("Abcdefgh", 5));
        }

        [Fact]
        public void ReplaceCommasWithPlaceholder_KeepsTheEntriesApart()
        {
            // The comma in "Low, slow" must not split the joined list. After the call it is gone,
            // so splitting gives back exactly two entries.
            string joined = string.Join(",", new[] { "Low, slow", "High" });
            Utility.ReplaceCommasWithPlaceholder(ref joined);
            Assert.Equal(new[] { "Low slow", "High" }, joined.Split(','));
        }
    }
}
