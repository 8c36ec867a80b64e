/*
 * Holds an XML-serializable model of clusters, registers, fields and enumerated values, whose
 * string properties turn element text into numeric and enum fields as the serializer sets them.
 * Numbers may be written as 0x-prefixed hex, #-prefixed binary or plain decimal, and names and
 * descriptions are passed through StringNormalizator. After loading, Registers.ExpandClusters
 * unrolls each top-level cluster into one copy per index with computed register offsets, and
 * Cluster.ExpandClusters does the same for a cluster's own children and then recurses.
 * EnumeratedValue keeps binary value text it cannot parse, and ResolveDontCareBits expands such x
 * patterns into concrete bit strings.
 */
namespace svdtoxmllib
{

    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using System.Globalization;

/** Class Cluster. */
    [Serializable]
    public class Cluster
    {
	/// <summary>
	/// Child clusters; for a cluster with dim zero, ExpandCluster refills this list with the
	/// unrolled children.
	/// </summary>
	[XmlElement("cluster")]
	public List<Cluster> m_cluster;

	[XmlElement("name")]
	public string m_name;

	[XmlElement("register")]
	public List<Register> m_register;

	[XmlElement("derivedFrom")]
	public string m_derivated;

	/// <summary>
	/// The three m_i_ numbers are filled by the m_offset, m_dim and m_dimIncrement setters and are
	/// ignored by the serializer, so only the string forms travel through XML.
	/// </summary>
	[XmlIgnore]
	public uint m_i_offset;

	[XmlIgnore]
	public uint m_i_dim;

	[XmlIgnore]
	public uint m_i_dimIncrement;

	public Cluster()
	    {
	}

	/// <summary>
	/// Returns the clusters that stand for this one: with dim above zero, dim new clusters, one per
	/// index; with dim zero, this same instance with its children and registers rewritten in place.
	/// parentOffset is added to the registers of nested clusters in both cases and to this
	/// cluster's own registers only in the dim-zero case.
	/// </summary>
	public List<Cluster> ExpandCluster(int parentOffset)
	    {
	    var result = new List<Cluster>();

	    if (m_i_dim > 0)
		{
		for (var i = 0u; i<m_i_dim; i++)
		    {
		    var a_cluster = new Cluster();
		    a_cluster.m_register= new List<Register>();
		    a_cluster.m_cluster = new List<Cluster>();

		    // Without a %s or %S placeholder the index is appended after a space, so "CH" gives
		    // "CH 0", "CH 1"; "CH%s" gives "CH0", "CH1".
		    if (     ( !m_name.Contains("%s") ) 
			  && ( !m_name.Contains("%S") ) )
			{
			a_cluster.m_name = m_name + " "+i;
			}
		    else
			{
			var i2 = i.ToString();
			
			a_cluster.m_name = m_name.Replace("%s",i2).Replace("%S",i2);
			}

		    foreach (var reg in m_register)
			{
			var a_reg = new Register(reg);
			// Offset is index times dimIncrement plus the register offset plus this cluster's
			// offset: with dimIncrement 0x10, cluster offset 0x100, register offset 0x4 and i = 1
			// this is 0x114, written "0x114" because Convert.ToString with base 16 gives lowercase
			// hex.
			var offset = (int)(m_i_dimIncrement * i + reg.m_i_offset + m_i_offset);
			a_reg.m_offset  = "0x" +Convert.ToString(offset,16);

			// The new register takes the source register's m_fields as they are.
			a_reg.m_fields   = reg.m_fields;
			a_cluster.m_register.Add(a_reg);
			}

		    // Each child cluster is unrolled again inside every copy of this cluster; these inner
		    // copies get their own register list but no child-cluster list.
		    foreach (var cluster in m_cluster)
			{
			// A nested cluster with dim zero is copied once, through the dim == 0 branch below.
			for (var k=0u;k<(cluster.m_i_dim > 0 ? cluster.m_i_dim : 1);k++)
			    {
			    var b_cluster = new Cluster();
			    b_cluster.m_register= new List<Register>();

			    if (     ( !cluster.m_name.Contains("%s") ) 
			      && ( !cluster.m_name.Contains("%S") ) )
				{
				b_cluster.m_name = cluster.m_name;
				}
			    else
				{
				var k2 = k.ToString();
			    
				b_cluster.m_name = cluster.m_name.Replace("%s",k2).Replace("%S",k2);
				}

			    foreach (var reg in cluster.m_register)
			        {
			        var a_reg = new Register(reg);
			        int offset;

			        if (cluster.m_i_dim == 0)
				   {
				   // Example for a single child: parent step 0x20 with i = 1, register offset 0x4,
				   // child offset 0x8 and parentOffset 0x1000 give 0x102C.
				   offset =  (int)(m_i_dimIncrement * i + reg.m_i_offset + cluster.m_i_offset) + parentOffset;	 
				   }
				else
				   {
				   // A repeated child adds its own step times k: with a child step of 0x4 and k =
				   // 2, the example above becomes 0x1034.
				   offset =  (int)(cluster.m_i_dimIncrement * k + m_i_dimIncrement * i + reg.m_i_offset + cluster.m_i_offset) + parentOffset;	  
				   }

			        a_reg.m_offset  = "0x" +Convert.ToString(offset,16);

			        a_reg.m_fields   = reg.m_fields;
			        b_cluster.m_register.Add(a_reg);
			        }
			    a_cluster.m_cluster.Add(b_cluster);
			    }
			}

		    result.Add(a_cluster);
		    }
		}
	    else
		{
		// Non-repeated cluster: the child clusters are expanded into a holder cluster, and the
		// holder's clusters replace the children, so they stay one level below this cluster.
		if (m_cluster != null)
		    {
		    var holder = new Cluster();
		    holder.m_register= new List<Register>();
                    holder.m_cluster = new List<Cluster>();

		    foreach (var a_cluster in m_cluster)
			{
			// As above, a child with dim zero is copied once.
			for (var i=0u;i<(a_cluster.m_i_dim > 0 ? a_cluster.m_i_dim : 1);i++)
			    {
			    var c_cluster = new Cluster();
			    c_cluster.m_register= new List<Register>();

			    if (     ( !a_cluster.m_name.Contains("%s") ) 
			      && ( !a_cluster.m_name.Contains("%S") ) )
				{
				c_cluster.m_name = a_cluster.m_name;
				}
			    else
				{
				var i2 = i.ToString();
			    
				c_cluster.m_name = a_cluster.m_name.Replace("%s",i2).Replace("%S",i2);
				}

			    foreach (var reg in a_cluster.m_register)
			        {
			        var a_reg = new Register(reg);
			        // Offset is the child's step times its index plus register offset, child
			        // offset and parentOffset: step 0x8, i = 3, register offset 0, child offset
			        // 0x10 and parentOffset 0x200 give 0x228.
			        var offset =  (int)(a_cluster.m_i_dimIncrement * i + reg.m_i_offset + a_cluster.m_i_offset) + parentOffset;
			        a_reg.m_offset  = "0x" +Convert.ToString(offset,16);

			        a_reg.m_fields   = reg.m_fields;
			        c_cluster.m_register.Add(a_reg);
			        }
    			    holder.m_cluster.Add(c_cluster);
			    }
			}

		    // The existing list object is emptied and refilled with the unrolled children rather
		    // than being replaced.
		    m_cluster.Clear();
		    m_cluster.AddRange(holder.m_cluster);
		    }

		if (m_register != null)
		    {
		    var holder = new Cluster();
		    holder.m_register= new List<Register>();

		    foreach (var reg in m_register)
			{
			var a_reg = new Register(reg);
			// Registers of a dim-zero cluster keep their own offset shifted by parentOffset alone,
			// with no index term.
			var offset =  (int)reg.m_i_offset + parentOffset;
			a_reg.m_offset  = "0x" +Convert.ToString(offset,16);

			a_reg.m_fields   = reg.m_fields;
			holder.m_register.Add(a_reg);
			}

		    // The old list is emptied, then m_register points to the new list of shifted
		    // registers.
		    m_register.Clear();
		    m_register = holder.m_register;
		    }

		// The result holds this very instance, so a caller sees the in-place changes made above.
		result.Add(this);
		}

	   return result;
	   }


	/// <summary>
	/// Expands each child with this cluster's m_i_offset as parentOffset, replaces m_cluster with
	/// the concatenated results, then recurses into each result that still has children; a null or
	/// empty child list leaves the cluster unchanged.
	/// </summary>
	public void ExpandClusters()
            {
	    var list_new = new List<Cluster>();

            var list = m_cluster;
            if (list != null && list.Count > 0)
                {
                foreach (var cluster in m_cluster)
                    {
                    foreach (var c in cluster.ExpandCluster((int)m_i_offset))
			{
			list_new.Add(c);
			}
		    }

                m_cluster = list_new;
                foreach (var c  in list_new)
		    {
                    list = c.m_cluster;
                    if (list != null && list.Count > 0)
                        {
                        c.ExpandClusters();
			}
                    }
                }
            }


        /// <summary>
        /// Setter accepts "0x1F" as hex (31), "#101" as binary (5, parsed as Int32 and cast) or "8"
        /// as decimal; any other text makes the parse throw. The getter gives decimal text.
        /// </summary>
        [XmlElement("dim")]
        public string m_dim
            {
            set
                {
                string tmp = value.Trim();
                if (tmp.StartsWith("0x"))
                    {
                    m_i_dim = uint.Parse(tmp.Substring(2), NumberStyles.HexNumber);
                    }
                else if (tmp.StartsWith("#"))
                    {
                    m_i_dim = (uint)Convert.ToInt32(tmp.Substring(1), 2);
                    }
                else
                    {
                    m_i_dim = uint.Parse(tmp, NumberStyles.Integer);
                    }
                }
            get
                {
		return m_i_dim.ToString();
                }
            }

        /// <summary>
        /// Parsed into m_i_dimIncrement with the same three notations as m_dim; the getter gives
        /// decimal text.
        /// </summary>
        [XmlElement("dimIncrement")]
        public string m_dimIncrement
            {
            set
                {
                string tmp = value.Trim();
                if (tmp.StartsWith("0x"))
                    {
                    m_i_dimIncrement = uint.Parse(tmp.Substring(2), NumberStyles.HexNumber);
                    }
                else if (tmp.StartsWith("#"))
                    {
                    m_i_dimIncrement = (uint)Convert.ToInt32(tmp.Substring(1), 2);
                    }
                else
                    {
                    m_i_dimIncrement = uint.Parse(tmp, NumberStyles.Integer);
                    }
                }
            get
                {
		return m_i_dimIncrement.ToString();
                }
            }

        /// <summary>
        /// Parsed into m_i_offset with the same three notations; the getter writes uppercase hex,
        /// so "#1010" reads back as "0xA".
        /// </summary>
        [XmlElement("addressOffset")]
        public string m_offset
            {
            set
                {
                string tmp = value.Trim();
                if (tmp.StartsWith("0x"))
                    {
                    m_i_offset = uint.Parse(tmp.Substring(2), NumberStyles.HexNumber);
                    }
                else if (tmp.StartsWith("#"))
                    {
                    m_i_offset = (uint)Convert.ToInt32(tmp.Substring(1), 2);
                    }
                else
                    {
                    m_i_offset = uint.Parse(tmp, NumberStyles.Integer);
                    }
                }
            get
                {
                return String.Format("0x{0:X}", m_i_offset);
                }
            }
        }

/** Class Registers. */
    [Serializable]
    public class Registers
        {
        /** Field register. */
        [XmlElement("register")]
        public List<Register> m_register;

        /** Field cluster. */
        [XmlElement("cluster")]
        public List<Cluster> m_cluster;

	/** Constructor Registers. */
        public Registers()
            {
            }

        /** Method ExpandClusters . */
        public void ExpandClusters()
            {
            var list_new = new List<Cluster>();

            // Top-level clusters expand with parentOffset 0; the list is replaced by all results
            // in their original order.
            foreach (var cluster in m_cluster)
                {
                list_new.AddRange( cluster.ExpandCluster(0));
                }
            m_cluster = list_new;
            }
        }

/** Class Fields. */
    [Serializable]
    public class Fields
        {
        /** Field field. */
        [XmlElement("field")]
        public List<Field> m_field;

	/** Constructor Fields. */
        public Fields()
            {
	    }
        }


    /** Class Field. */
    [Serializable]
    public class Field
    {
	/// <summary>
	/// Within these classes only the m_access setter assigns these values, and it maps text to RW,
	/// R, W, W_Special and RW_Special; the constructor starts at Unknown.
	/// </summary>
	public enum AccessType:int
	    {
	    Unknown	= 0,
	    Normal	= 1,
	    W		= 2,
	    W_Special	= 3,
	    RW		= 4,
	    RW_Special	= 5,
	    R		= 6,
	    R_Hidden	= 7,
	    RW_EventFld	= 8
	    }

	[XmlElement("dimIndex")]
	public string m_dimIndex;

	[XmlElement("enumeratedValues")]
	public List<EnumeratedValues> m_enumeratedValues;

	/** Field m_i_dim. */
	[XmlIgnore]
	public uint m_i_dim;

	/** Field m_i_dimIncrement. */
	[XmlIgnore]
	public uint m_i_dimIncrement;

	/** Field m_i_msb. */
	[XmlIgnore]
	public uint m_i_msb;

	/** Field m_i_lsb. */
	[XmlIgnore]
	public uint m_i_lsb;

	/** Field m_i_bitWidth. */
	[XmlIgnore]
	public uint m_i_bitWidth;

	/** Field m_i_bitOffset. */
	[XmlIgnore]
	public uint m_i_bitOffset;

	/** Field m_e_access. */
	[XmlIgnore]
	public AccessType m_e_access;

	/** Field m_p_name. */
	private string m_p_name;

	/** Field m_s_access. */
	private string m_s_access;

	/** Field m_s_readAction. */
	private string m_s_readAction;

	/// <summary>
	/// Set from the readAction text by the m_readAction setter; the raw text is kept separately in
	/// m_s_readAction.
	/// </summary>
	[XmlIgnore]
	public ReadActionType m_e_readAction;

	public enum ReadActionType:int
	    {
	    Unknown		    = 0,
	    Clear		    = 1,
	    Set			    = 2,
	    Modify		    = 3,
	    ModifyExternal	    = 4
	    }

	/** Field m_s_modifiedWriteValues. */
	private string m_s_modifiedWriteValues;

	public enum ModifiedWriteValuesType:int
	    {
	    Unknown		    = 0,
	    OneToClear		    = 1
	    }

	[XmlIgnore]
	public ModifiedWriteValuesType m_e_modifiedWriteValues;

	/** Field m_p_derivated. */
	private string m_p_derivated;

	/** Field m_p_description. */
	private string m_p_description;

	/** Constructor Field. */
	public Field()
	    {
	    // All three enums start at Unknown, so an element missing from the XML leaves its enum at
	    // Unknown.
	    m_e_access = AccessType.Unknown;
	    m_e_readAction = ReadActionType.Unknown;
	    m_e_modifiedWriteValues= ModifiedWriteValuesType.Unknown;
	    }

        /** Sets  [XmlElement("dim")]
            * the property accessor m_dim. */
        [XmlElement("dim")]
        public string m_dim
            {
            set
                {
                string tmp = value.Trim();
                if (tmp.StartsWith("0x"))
                    {
                    m_i_dim = uint.Parse(tmp.Substring(2), NumberStyles.HexNumber);
                    }
                else if (tmp.StartsWith("#"))
                    {
                    m_i_dim = (uint)Convert.ToInt32(tmp.Substring(1), 2);
                    }
                else
                    {
                    m_i_dim = uint.Parse(tmp, NumberStyles.Integer);
                    }
                }
            get
                {
		return m_i_dim.ToString();
                }
            }

        /** Sets  [XmlElement("dimIncrement")]
            * the property accessor m_dimIncrement. */
        [XmlElement("dimIncrement")]
        public string m_dimIncrement
            {
            set
                {
                string tmp = value.Trim();
                if (tmp.StartsWith("0x"))
                    {
                    m_i_dimIncrement = uint.Parse(tmp.Substring(2), NumberStyles.HexNumber);
                    }
                else if (tmp.StartsWith("#"))
                    {
                    m_i_dimIncrement = (uint)Convert.ToInt32(tmp.Substring(1), 2);
                    }
                else
                    {
                    m_i_dimIncrement = uint.Parse(tmp, NumberStyles.Integer);
                    }
                }
            get
                {
		return m_i_dimIncrement.ToString();
                }
            }

        /** Sets  [XmlAttribute("derivedFrom")]
            * the property accessor m_derivated. */
        [XmlAttribute("derivedFrom")]
        public string m_derivated
	    {
	    get
		{
		return m_p_derivated;
		}
	    set
		{
		// The derivedFrom attribute is stored after StringNormalizator.Normalize.
		m_p_derivated = StringNormalizator.Normalize(value, false);
		}
	}

	/** Field m_r_name. */
	[XmlElement("name")]
	public string m_name
	    {
	    set
		{
		m_p_name = StringNormalizator.Normalize(value, false);
		}
	    get
		{
		// Getter substitutes "UNKN_MNEMO" while no name has been set.
		return (null != m_p_name) ? m_p_name : ("UNKN_MNEMO");
		}
	    }

        /** Sets  [XmlElement("msb")]
            * the property accessor m_msb. */
        [XmlElement("msb")]
        public string m_msb
            {
            set
                {
                string tmp = value.Trim();
                if (tmp.StartsWith("0x"))
                    {
                    m_i_msb = uint.Parse(tmp.Substring(2), NumberStyles.HexNumber);
                    }
                else if (tmp.StartsWith("#"))
                    {
                    m_i_msb = (uint)Convert.ToInt32(tmp.Substring(1), 2);
                    }
                else
                    {
                    m_i_msb = uint.Parse(tmp, NumberStyles.Integer);
                    }
                }
            get
                {
		return m_i_msb.ToString();
                }
            }

        /** Sets  [XmlElement("lsb")]
            * the property accessor m_lsb. */
        [XmlElement("lsb")]
        public string m_lsb
            {
            set
                {
                string tmp = value.Trim();
                if (tmp.StartsWith("0x"))
                    {
                    m_i_lsb = uint.Parse(tmp.Substring(2), NumberStyles.HexNumber);
                    }
                else if (tmp.StartsWith("#"))
                    {
                    m_i_lsb = (uint)Convert.ToInt32(tmp.Substring(1), 2);
                    }
                else
                    {
                    m_i_lsb = uint.Parse(tmp, NumberStyles.Integer);
                    }
                }
            get
                {
		return m_i_lsb.ToString();
                }
            }

        /** Sets  [XmlElement("bitRange")]
            * the property accessor m_bitRange. */
        [XmlElement("bitRange")]
        public string m_bitRange
            {
            // "[7:4]" sets msb 7 and lsb 4: brackets and outer whitespace are trimmed and the text
            // is split on ':'. Spaces around each number are accepted, but only decimal is, and
            // text that does not split into exactly two parts leaves both values unchanged.
            set
                {
                char[] charsToTrim = {'[',']',' ','\t','\r','\n'};
                string[] range = value.Trim(charsToTrim).Split(':');

                if (range.GetLength(0) == 2)
                    {
                    m_i_msb = uint.Parse(range[0], NumberStyles.Integer);
                    m_i_lsb = uint.Parse(range[1], NumberStyles.Integer);
                    }
                }
            get
                {
		return "[" + m_i_msb + ":" + m_i_lsb + "]";
                }
            }

        /** Sets  [XmlElement("bitWidth")]
            * the property accessor m_bitWidth. */
        [XmlElement("bitWidth")]
        public string m_bitWidth
            {
            // bitWidth and bitOffset are stored on their own; nothing here converts them into msb
            // and lsb.
            set
                {
                string tmp = value.Trim();
                if (tmp.StartsWith("0x"))
                    {
                    m_i_bitWidth = uint.Parse(tmp.Substring(2), NumberStyles.HexNumber);
                    }
                else if (tmp.StartsWith("#"))
                    {
                    m_i_bitWidth = (uint)Convert.ToInt32(tmp.Substring(1), 2);
                    }
                else
                    {
                    m_i_bitWidth = uint.Parse(tmp, NumberStyles.Integer);
                    }
                }
            get
                {
		return m_i_bitWidth.ToString();
                }
            }

        /** Sets  [XmlElement("bitOffset")]
            * the property accessor m_bitOffset. */
        [XmlElement("bitOffset")]
        public string m_bitOffset
            {
            set
                {
                // The incoming text is trimmed, then read with the same hex, binary or decimal
                // rules as the other numeric elements.
                value = value.Trim();
                if (value.StartsWith("0x"))
                    {
                    m_i_bitOffset = uint.Parse(value.Substring(2), NumberStyles.HexNumber);
                    }
                else if (value.StartsWith("#"))
                    {
                    m_i_bitOffset = (uint)Convert.ToInt32(value.Substring(1), 2);
                    }
                else
                    {
                    m_i_bitOffset = uint.Parse(value, NumberStyles.Integer);
                    }
                }
            get
                {
		return m_i_bitOffset.ToString();
                }
            }

        /** Sets  [XmlElement("description")]
            * the property accessor m_description. */
        [XmlElement("description")]
        public string m_description
            {
            get
                {
		return m_p_description;
                }
            set
                {
                // If normalization throws, the description becomes a single space instead of
                // failing the whole load.
                try
                    {
                    m_p_description = StringNormalizator.NormalizeDescString(value);
                    }
                catch (Exception)
                    {
                    m_p_description = " ";
                    }
                }
            }

        /** Sets  [XmlElement("access")]
            * the property accessor m_access. */
        [XmlElement("access")]
        public string m_access
            {
            set
                {
                char[] charsToTrim = {' ','\t','\r','\n'};

                // The raw text is kept for the getter, while the trimmed text is matched
                // case-sensitively; text such as "Read-Write" matches nothing and leaves the
                // previous enum value.
                m_s_access = value;
                value = value.Trim(charsToTrim);
                if (0 == value.CompareTo("read-write") )
                    {
                    m_e_access = AccessType.RW;
                    }
                else if (0 == value.CompareTo("read-only") )
                    {
                    m_e_access = AccessType.R;
                    }
                else if (0 == value.CompareTo("write-only") )
                    {
                    m_e_access = AccessType.W;
                    }
                else if (0 == value.CompareTo("writeOnce") )
                    {
                    m_e_access = AccessType.W_Special;
                    }
                else if (0 == value.CompareTo("read-writeOnce") )
                    {
                    m_e_access = AccessType.RW_Special;
                    }
                }
            get
                {
                return m_s_access;
                }

            }

        /** Sets  [XmlElement("readAction")]
            * the property accessor m_readAction. */
        [XmlElement("readAction")]
        public string m_readAction
            {
            set
                {
                char[] charsToTrim = {' ','\t','\r','\n'};

                // As with access, raw text is kept and trimmed text is matched exactly; unmatched
                // text leaves m_e_readAction unchanged.
                m_s_readAction = value;
                value = value.Trim(charsToTrim);
                if (0 == value.CompareTo("clear") )
                    {
                    m_e_readAction = ReadActionType.Clear;
                    }
                else if (0 == value.CompareTo("set") )
                    {
                    m_e_readAction = ReadActionType.Set;
                    }
                else if (0 == value.CompareTo("modify") )
                    {
                    m_e_readAction = ReadActionType.Modify;
                    }
                else if (0 == value.CompareTo("modifyExternal") )
                    {
                    m_e_readAction = ReadActionType.ModifyExternal;
                    }
                }
            get
                {
                return m_s_readAction;
                }

            }

        /** Sets  [XmlElement("modifiedWriteValues")]
            * the property accessor m_modifiedWriteValues. */
        [XmlElement("modifiedWriteValues")]
        public string m_modifiedWriteValues
            {
            get
                {
                return m_s_modifiedWriteValues;
                }
            set
                {
                // This value is not trimmed, and unmatched text resets the enum to Unknown, so "
                // oneToClear " with spaces ends up Unknown.
                m_s_modifiedWriteValues = value;
                if (0 == value.CompareTo("oneToClear") )
                    {
                    m_e_modifiedWriteValues = ModifiedWriteValuesType.OneToClear;
                    }
                else
                    {
                    m_e_modifiedWriteValues = ModifiedWriteValuesType.Unknown;
                    }
                }
            }
        }

    /** Class EnumeratedValues. */
    [Serializable]
    public class EnumeratedValues
        {
        [XmlElement("enumeratedValue")]
        public List<EnumeratedValue> m_enumeratedValue;

        /** Field m_p_derivated. */
        private string m_p_derivated;

        /** Field m_p_name. */
        private string m_p_name;

        /** Constructor EnumeratedValues. */
        public EnumeratedValues()
            {
            }

        /** Sets  [XmlElement("name")]
            * the property accessor m_name. */
        [XmlElement("name")]
        public string m_name
            {
            set
                {
                m_p_name = StringNormalizator.Normalize(value, false);
                }
            get
                {
                // Getter substitutes "UNKN_MNEMO" while no name has been set.
                return (null != m_p_name) ? m_p_name : ("UNKN_MNEMO");
                }
            }

        /** Sets  [XmlAttribute("derivedFrom")]
            * the property accessor m_derivated. */
        [XmlAttribute("derivedFrom")]
        public string m_derivated
            {
            get
                {
                return m_p_derivated;
                }
            set
                {
                m_p_derivated = StringNormalizator.Normalize(value, false);
                }
            }
        }

    /** Class EnumeratedValue. */
    [Serializable]
    public class EnumeratedValue : IComparable<EnumeratedValue>
    {
	/// <summary>
	/// What mIValue holds when a binary value text cannot be parsed.
	/// </summary>
	private const uint UnparsedValue = 42424242;

	/** Field mIValue. */
	[XmlIgnore]
	public uint mIValue;

	/** Field mSValue. */
	public string mSValue;

	/** Field mPName. */
	private string mPName;

	/** Field mPDescription. */
	private string mPDescription;

	/** Constructor EnumeratedValue. */
	public EnumeratedValue(string m_name,
				string m_description,
				string m_value)
	    {
	    // The value text goes through the mValue setter, so mIValue and mSValue are set together.
	    mPName = StringNormalizator.NormalizeEnumString(m_name);
	    mPDescription = StringNormalizator.NormalizeDescString(m_description);
	    mValue = m_value;
	    }

	/** Constructor EnumeratedValue. */
	public EnumeratedValue(EnumeratedValue enum_val, string s_value)
	    {
	    // Name and description are read through the other instance's getters, so missing ones
	    // arrive as "UNKN_MNEMO" or "UNKN_DESC" before normalization; the value comes from
	    // s_value.
	    mPName = StringNormalizator.NormalizeEnumString(enum_val.mName);
	    mPDescription = StringNormalizator.NormalizeDescString(enum_val.mDescription);
	    mValue = s_value;
	    }

	/** Constructor EnumeratedValue. */
	public EnumeratedValue()
	    {
	    }

	/** Method CheckDontCareBits. */
	public bool CheckDontCareBits()
	    {
	    // True when mSValue contains an x or X, which happens when binary value text after # or 0b
	    // failed to parse and its raw digits were kept.
	    if (null != mSValue)
		{
		for (var i = 0; i < mSValue.Length; ++i)
		    {
		    switch (mSValue[i])
			{
			case	'X':
			case	'x':
			    return true;
			}
		    }
		}
	    return false;
	    }

	/** Method ResolveDontCareBits. */
	public static string[] ResolveDontCareBits(string[] input)
	    {
	    // Each round replaces the first x or X in each string with 0 and with 1, then recurses on
	    // the new strings until a round finds no x: {"1x0x"} gives {"100x", "110x"}, then {"1000",
	    // "1001", "1100", "1101"}.
	    int i;
	    int j;
	    int k;

	    var count = input.Length;
	    var resolved_0 = new string[count][];
	    var tot_resolved = 0;

	    for (i=0; i<count; i++)
		{
		for (j=0; j<input[i].Length; j++)
		    {
		    if ((input[i][j] == 'x')  || (input[i][j] == 'X') )
			{
			break;
			}
		    }

		// A string with no x gets no entry in resolved_0 and is not counted in tot_resolved for
		// this round.
		if (j == input[i].Length)
		    {
		    continue;
		    }

		resolved_0[i]    = new string[2];
		k = j + 1;
		resolved_0[i][0] = input[i].Substring(0, j) + "0" + input[i].Substring(k);
		resolved_0[i][1] = input[i].Substring(0, j) + "1" + input[i].Substring(k);
		tot_resolved += 1;
		}

	    if (tot_resolved != 0)
		{
		// Two slots for each string that had an x, filled with the 0-version before the 1-version.
		var resolved    = new string[tot_resolved*2];
		var next_resolv = 0;

		for (i=0; i<resolved_0.Length; i++)
		    {
		    var resolved_1 = resolved_0[i];
		    for (j=0; j<resolved_1.Length; j++)
			{
			resolved[next_resolv] = resolved_1[j];
			next_resolv += 1;
			}
		    }

		// The recursion returns its input unchanged once no x remains.
		return ResolveDontCareBits(resolved);
		}
	    else
		{
		// Terminate recursion
		return input;
		}
	    }

	/** Method ResolveDontCareBits. */
	public static string[] ResolveDontCareBits(string input)
	    {
	    // Wraps a single pattern so "x1" yields {"01", "11"}.
	    return ResolveDontCareBits(new string[] {input});
	    }

	/// <summary>
	/// Returns UnparsedValue when mSValue is null, which is the case before any value has been set;
	/// binary text that failed to parse also carries UnparsedValue in mIValue.
	/// </summary>
	public uint GetIntValue()
	    {
	    if (null != mSValue)
		{
		return mIValue;
		}
	    else
		{
		return UnparsedValue;
		}
	    }

	/** Method CompareTo. */
	public virtual int CompareTo(EnumeratedValue other)
	    {
	    // Orders by numeric value first, then by name; all unparsed values share UnparsedValue, so
	    // they sort among themselves by name.
	    var cmpRet = GetIntValue().CompareTo(other.GetIntValue());

	    if (cmpRet == 0)
		{
		cmpRet = mName.CompareTo(other.mName);
		}

	    return (cmpRet);
	    }

        /** Sets  [XmlElement("name")]
            * the property accessor mName. */
        [XmlElement("name")]
        public string mName
            {
            set
                {
                mPName = StringNormalizator.NormalizeEnumString(value);
                }
            get
                {
                return (null != mPName) ? mPName : ("UNKN_MNEMO");
                }
            }

        /** Sets  [XmlElement("value")]
            * the property accessor mValue. */
        [XmlElement("value")]
        public string mValue
            {
            set
                {
                value = value.Trim();
                // Hex text "0x1F" sets mIValue to 31 and mSValue to "31", so the getter returns
                // decimal text, not the original notation.
                if (value.StartsWith("0x"))
                    {
                    mIValue = uint.Parse(value.Substring(2), NumberStyles.HexNumber);
		    mSValue = mIValue.ToString();
                    }
                else if (value.StartsWith("#"))
                    {
		    // "#101" gives 5 and "5"; "#10x1" fails to convert, keeps "10x1" in mSValue and sets
		    // mIValue to UnparsedValue.
		    try
		        {
                        var tmp = Convert.ToInt32(value.Substring(1), 2);
                        mIValue = (uint)tmp;
			mSValue = mIValue.ToString();
			}
		    catch (Exception)
			{
			mSValue = value.Substring(1);
			mIValue = UnparsedValue;
			}
                    }
                else
		    {
		    // A "0b" prefix is handled like "#", including keeping the raw digits when they fail
		    // to parse.
		    if (value.StartsWith("0b"))
			{
			try
			    {
			    var tmp = Convert.ToInt32(value.Substring(2), 2);
			    mIValue = (uint)tmp;
			    mSValue = mIValue.ToString();
			    }
			catch (Exception)
			    {
			    mSValue = value.Substring(2);
			    mIValue = UnparsedValue;
			    }
			}
		    else
			{
			// Plain decimal text has no fallback, so a parse failure throws out of the setter.
			var tmp = uint.Parse(value, NumberStyles.Integer);
                        mIValue = tmp;
			mSValue = mIValue.ToString();
			}
		    }
		}
	    get
		{
		return (mSValue);
		}
	    }

        /** Sets  [XmlElement("description")]
            * the property accessor mDescription. */
        [XmlElement("description")]
        public string mDescription
            {
            set
                {
                mPDescription = StringNormalizator.NormalizeDescString(value);
                }
            get
                {
                // Getter substitutes "UNKN_DESC" while no description has been set.
                return (null != mPDescription) ? (mPDescription) : "UNKN_DESC";
                }
            }
        }
}
