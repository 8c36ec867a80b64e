/*
 * Sends the same text to two optional writers and keeps a separate indent for each, which callers
 * emit with WriteIndent before a line.
 */
using System;
using System.IO;
namespace perfilexmllib
{
    public class DoubleStreamWriter
    {
        /// <summary>
        /// Either writer may be null; that side is then skipped by every write and indent.
        /// </summary>
        public DoubleStreamWriter(StreamWriter per, StreamWriter ph)
        {
            mPer = per;
            mPh = ph;
            per_indent = 0;
            ph_indent = 0;
        }

        /// <summary>
        /// Each side gets its own count of spaces, so the two outputs can be indented differently.
        /// </summary>
        public void WriteIndent()
        {
            if (mPer != null)
                mPer.Write(new string(' ', per_indent));
            if (mPh != null)
                mPh.Write(new string(' ', ph_indent));
        }

        // Writes on both .per and .ph
        public void Write(string s)
        {
            // Both sides get the same text with tabs expanded to four spaces; the .ph writer
            // receives it first.
            WriteToPHOnly(s);
            WriteToPEROnly(s);
        }

        // Writes only on .ph
        public void WriteToPHOnly(string s)
        {
            s = s.Replace("\t", "    ");
            if (mPh != null)
                mPh.Write(s);
        }

        // Writes only on .per
        public void WriteToPEROnly(string s)
        {
            s = s.Replace("\t", "    ");
            if (mPer != null)
                mPer.Write(s);
        }

        public void IncreaseIndent()
        {
            // Each level is four spaces. The .per indent is stored before the .ph sum is checked,
            // and a sum past int.MaxValue wraps negative and throws.
            int per_indent_incr = per_indent + 4;
            if (per_indent_incr < 0)
                throw new Exception("Negative indent.");
            per_indent = per_indent_incr;
            int ph_indent_incr = ph_indent + 4;
            if (ph_indent_incr < 0)
                throw new Exception("Negative indent.");
            ph_indent = ph_indent_incr;
        }

        public void DecreaseIndent()
        {
            // Decreasing from an indent below four throws rather than clamping at zero; again the
            // .per side changes first.
            int per_indent_decr = per_indent - 4;
            if (per_indent_decr < 0)
                throw new Exception("Negative indent.");
            per_indent = per_indent_decr;
            int ph_indent_decr = ph_indent - 4;
            if (ph_indent_decr < 0)
                throw new Exception("Negative indent.");
            ph_indent = ph_indent_decr;
        }

        public int PerIndent
        {
            get { return per_indent; }
            set
            {
                // The setters accept any non-negative value, so an indent set here need not be a
                // multiple of four.
                if (value < 0)
                    throw new Exception("Negative indent.");
                per_indent = value;
            }
        }

        public int PhIndent
        {
            get { return ph_indent; }
            set
            {
                if (value < 0)
                    throw new Exception("Negative indent.");
                ph_indent = value;
            }
        }

        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        private StreamWriter mPer;
        private StreamWriter mPh;
        private int per_indent;
        private int ph_indent;
    }
}
