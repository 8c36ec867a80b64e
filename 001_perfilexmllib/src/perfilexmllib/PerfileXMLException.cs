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
            Message = m; // set the info passed in
            if (e != null && e.InnerException != null) // set the built in info
                Message = Message + "{{" + e.InnerException.Message + "}}";
        }

        /// <summary>
        /// This field hides Exception.Message, so code that reads the message through an Exception
        /// reference does not see this text.
        /// </summary>
        public new String Message;
    }
}
