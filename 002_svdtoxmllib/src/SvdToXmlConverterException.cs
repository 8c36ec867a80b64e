/*
 * Builds an exception whose Message text is composed once, in the constructor, from a trimmed
 * source URI and one or two trimmed message parts, always starting with "ERROR: ". The first
 * exception argument is handed to the base constructor as the inner exception. The parameterless
 * constructor never sets m_message, so Message returns null for such an instance.
 */
namespace svdtoxmllib
{
    using System;

/** Class SvdToXmlConverterException. */
    public class SvdToXmlConverterException : Exception
    {
	/** Field m_message. */
	private string m_message;

	/** Property Message: the composed text. */
	public override string Message { get { return m_message; } }

	/** Constructor SvdToXmlConverterException. */
	public SvdToXmlConverterException(Exception e, Exception inner, string sourceUri, string msg1, string msg2) : base(null, e)
	    {
	    if (null != sourceUri)
		{
		sourceUri = sourceUri.Trim();
		}
	    if (null != msg1)
		{
		msg1 = msg1.Trim();
		}
	    if (null != msg2)
		{
		msg2 = msg2.Trim();
		}
	    // After trimming, null and whitespace-only inputs count as absent; if all three are absent
	    // the fixed unknown-source text is used instead.
	    if (  ((null != sourceUri) && ("" != sourceUri) )
	       || ((null != msg1)      && ("" != msg1) )
	       || ((null != msg2)      && ("" != msg2) ) )
		{
		m_message = "";
		if ((null != sourceUri) && ("" != sourceUri))
		    {
		    m_message = "ERROR: " + sourceUri + ": ";
		    }
		else
		    {
		    m_message = "ERROR: ";
		    }
		// With sourceUri " a.svd ", msg1 "parse" and msg2 "bad tag" the result is "ERROR: a.svd:
		// parse: bad tag"; with only the source it stays "ERROR: a.svd: " with a trailing
		// separator.
		if ((null != msg1) && ("" != msg1) && (null != msg2) && ("" != msg2) )
		    {
		    m_message = m_message + msg1 + ": " + msg2;
		    }
		else if ((null != msg1) && ("" != msg1))
		    {
		    m_message = m_message + msg1;
		    }
		else if ((null != msg2) && ("" != msg2))
		    {
		    m_message = m_message + msg2;
		    }
		}
	    else
		{
		m_message = "ERROR: Unknown source and message...";
		}
	    }

	/** Constructor SvdToXmlConverterException. */
	public SvdToXmlConverterException(Exception e, string sourceUri, string msg) : base(null, e)
	    {
	    if (null != sourceUri)
		{
		sourceUri = sourceUri.Trim();
		}
	    if (null != msg)
		{
		msg = msg.Trim();
		}
	    if (  ((null != sourceUri) && ("" != sourceUri) )
	       || ((null != msg)        && ("" != msg) ) )
		{
		// Unlike the five-argument constructor, a source without a message gives "ERROR: a.svd"
		// with no trailing colon.
		if ((null != sourceUri) && ("" != sourceUri))
		    {
		    if ((null != msg) && ("" != msg))
			{
			m_message = "ERROR: " + sourceUri + ": " + msg;
			}
		    else
			{
			m_message = "ERROR: " + sourceUri;
			}
		    }
		else
		    {
		    m_message = "ERROR: " + msg;
		    }
		}
	    else
		{
		m_message = "ERROR: Unknown source and message...";
		}
	    }

	/** Constructor SvdToXmlConverterException. */
	public SvdToXmlConverterException()
	    {
	    }
	}
}
