using System;

namespace perfilexmllib
{
    public class PerfileXMLException : Exception
    {
        /// <summary>
        /// Only the inner exception of e is appended, inside double braces; e's own message is
        /// dropped.
        /// </summary>
        public PerfileXMLException(Exception e, String m)
        {
            mMessage = m; // set the info passed in
            if (e != null && e.InnerException != null) // set the built in info
                mMessage = mMessage + "{{" + e.InnerException.Message + "}}";
        }

        /// <summary>
        /// The composed text, also through an Exception reference.
        /// </summary>
        public override String Message { get { return mMessage; } }

        private String mMessage;
    }
}
