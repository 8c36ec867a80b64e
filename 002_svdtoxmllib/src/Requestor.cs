/*
 * Holds one process-wide requestor string in a static property; assigned text is trimmed of
 * surrounding white space.
 */
using System;
using System.Xml.Serialization;

namespace svdtoxmllib
{
    public class Requestor
    {
        public static string default_requestor
        {set{ 
                _default_requestor = value.Trim();
            }
            get
            {
                return _default_requestor;
            }
        }

        static private string _default_requestor;
    }
}
