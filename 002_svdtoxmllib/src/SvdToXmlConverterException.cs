namespace svdtoxmllib
{
    using System;

/** Class SvdToXmlConverterException. */
    public class SvdToXmlConverterException : Exception
    {
	/** Field Message. */
	public new string Message;

	/** Constructor SvdToXmlConverterException. */
	public SvdToXmlConverterException(Exception e, Exception inner, string sourceUri, string msg1, string msg2)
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
	    // Values are trimmed first, so whitespace-only text counts as absent.
	    if (  ((null != sourceUri) && ("" != sourceUri) )
	       || ((null != msg1)      && ("" != msg1) )
	       || ((null != msg2)      && ("" != msg2) ) )
		{
		Message = "";
		if ((null != sourceUri) && ("" != sourceUri))
		    {
		    Message = "ERROR: " + sourceUri + ": ";
		    }
		else
		    {
		    Message = "ERROR: ";
		    }
		// When both messages are present they are joined with ": ". Otherwise whichever one is
		// present is used alone.
		if ((null != msg1) && ("" != msg1) && (null != msg2) && ("" != msg2) )
		    {
		    Message = Message + msg1 + ": " + msg2;
		    }
		else if ((null != msg1) && ("" != msg1))
		    {
		    Message = Message + msg1;
		    }
		else if ((null != msg2) && ("" != msg2))
		    {
		    Message = Message + msg2;
		    }
		}
	    else
		{
		// Used when the source and both messages are all empty.
		Message = "ERROR: Unknown source and message...";
		}
	    }

	/** Constructor SvdToXmlConverterException. */
	public SvdToXmlConverterException(Exception e, string sourceUri, string msg)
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
		if ((null != sourceUri) && ("" != sourceUri))
		    {
		    if ((null != msg) && ("" != msg))
			{
			Message = "ERROR: " + sourceUri + ": " + msg;
			}
		    else
			{
			Message = "ERROR: " + sourceUri;
			}
		    }
		else
		    {
		    // Reached only when msg is non-empty and the source is empty.
		    Message = "ERROR: " + msg;
		    }
		}
	    else
		{
		Message = "ERROR: Unknown source and message...";
		}
	    }

	/** Constructor SvdToXmlConverterException. */
	public SvdToXmlConverterException()
	    {
	    }
	}
}
