/*
 * Reads a device description XML file, validated against a schema, into an object tree held in
 * m_Top, then rewrites that tree in place so later code sees concrete elements. LoadArchitecture
 * is the entry point: it deserializes the file, checks that peripherals exist, copies derivedFrom
 * content between peripherals, clusters, registers, fields and enumerated values, expands dim
 * arrays of registers and fields into numbered copies, and finally fills missing register sizes
 * from the device default. The passes share m_Top and run in that order, since expansion works on
 * the fields and dims that inheritance has filled in. Warnings go to a caller's list guarded by a
 * mutex, and are dropped when either is null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace svdtoxmllib
{
    /// <summary>
    /// Holds one loaded device and the settings used while preparing it. One instance keeps the
    /// last loaded device in m_Top, and each call to LoadArchitecture replaces it.
    /// </summary>
    class TopArchitecture
    {
        /// <summary>
        /// The number of lines that the loader puts ahead of a file's own text before it validates
        /// it. It puts none, so warning line numbers stay as they are.
        /// </summary>
        private const int PrependedLineCount = 0;

        /// <summary>
        /// The caller's warning list, stored by LoadArchitecture before reading starts so that the
        /// validation handler can reach it while deserialization runs. Every add to it happens
        /// while messageQueueMutexInternal is held.
        /// </summary>
        public List<string> messageQueueInternal;
        /// <summary>
        /// Guards messageQueueInternal across threads. While it or the list is null, warnings are
        /// dropped rather than queued.
        /// </summary>
        public System.Threading.Mutex messageQueueMutexInternal;

        /// <summary>
        /// Supplies special_element_list, which GenerateNewRegisters scans for every register. That
        /// list has to be non-null before expansion runs, since its Count is read.
        /// </summary>
        private perfilexmllib.PerfileXMLCompilationSettings m_settings;

        /// <summary>
        /// Root of the loaded device. Every preparation pass reads and rewrites this tree in place.
        /// </summary>
        public device m_Top;

        /// <summary>
        /// Only stores the settings. Nothing is loaded until LoadArchitecture is called.
        /// </summary>
        public TopArchitecture(perfilexmllib.PerfileXMLCompilationSettings settings)
        {
            m_settings = settings;
        }

        /// <summary>
        /// Reads a description file into m_Top through a reader that validates it against the
        /// schema file, then runs the preparation passes in their order: the peripheral filter,
        /// the inheritance of derivedFrom, the expansion of arrays and clusters, then of the
        /// clusters nested in clusters, and the register sizes. Validation problems are queued as
        /// warnings, except those on schemaVersion, which stop the load like every other failure.
        /// </summary>
        public void LoadArchitecture(string fileName, string xsdFileName, List<string> messageQueue, Mutex messageQueueMutex, List<string> errors)
        {
            // These have to be set before XmlReader.Create, because HandleValidationWarnings runs
            // during Deserialize and queues its warnings through these fields.
            messageQueueInternal = messageQueue;
            messageQueueMutexInternal = messageQueueMutex;

            XmlReaderSettings readerSettings = new XmlReaderSettings();
            // A null target namespace makes the reader take the namespace declared in the schema
            // file itself.
            readerSettings.Schemas.Add(null, xsdFileName);
            readerSettings.ValidationType = ValidationType.Schema;
            // With a handler attached, validation errors go to HandleValidationWarnings instead of
            // being thrown by the reader, so the load continues unless the handler throws.
            readerSettings.ValidationEventHandler += HandleValidationWarnings;

            // The root attribute makes the serializer expect an element named device at the top of
            // the file.
            XmlSerializer serializer = new XmlSerializer(typeof(device), new XmlRootAttribute("device"));
            // The using block disposes the reader and its file even when Deserialize throws.
            using (XmlReader reader = XmlReader.Create(fileName, readerSettings))
            {
                m_Top = (device)serializer.Deserialize(reader);
            }

            // The null check runs first, so FilterInstances never sees a null Peripherals object.
            // FilterInstances also returns true for a missing or empty peripheral list, so a
            // device with no peripheral elements ends the load here.
            if (m_Top.m_peripherals == null || FilterInstances(m_Top.m_peripherals, Requestor.default_requestor))
            {
                throw new Exception("Device '" + m_Top.m_name + "' has no peripherals");
            }

            // Inheritance runs before expansion so that derived registers already carry their
            // source's fields and registers when the array copies are made.
            InheritsComponents();
            // Expands register arrays and the top-level clusters of each peripheral. The nested
            // clusters are handled by the loop below.
            GenerateArrayRegister();
            // Distinct drops repeats of one Registers object, which InheritsComponents makes
            // shared between a derived peripheral and its source. Without it, nested clusters
            // reached through both peripherals would be expanded twice.
            foreach (Registers registers in m_Top.m_peripherals.m_peripheral.Select(p => p.m_registers).Distinct())
            {
                // A peripheral can have no registers block or no clusters, so both are checked
                // before the nested clusters are walked.
                if (registers != null && registers.m_cluster != null)
                {
                    foreach (Cluster c in registers.m_cluster)
                    {
                        if (c.m_cluster != null)
                            GenerateArrayRegisterInCluster(c.m_cluster);
                    }
                }
            }
            // Sizes are filled last so that the copies made by expansion are covered too.
            CheckAndUpdateRegistersSizes();
        }

        /// <summary>
        /// Returns true when the peripheral list has to be treated as unusable: the list is null,
        /// or it is empty, because zero entries equal zero marked entries. Otherwise the marked
        /// positions are removed and false is returned.
        /// </summary>
        public bool FilterInstances(Peripherals subsystem, string requestor)
        {
            if (subsystem.m_peripheral != null)
            {
                int i;
                // Positions are collected in ascending order, which the backward removal loop
                // below relies on.
                List<int> Removeitems = new List<int>();
                for (i = 0; i < subsystem.m_peripheral.Count; i++)
                {
                    if (subsystem.m_peripheral[i].GetType() == typeof(Peripheral))
                    {
                        // nothing to do
                    }
                }

                // delete all the marked peripherals
                if (subsystem.m_peripheral.Count == Removeitems.Count)
                {
                    //this subsystem should never be empty, and therefore must be taken to be a bogus one
                    return true;
                }
                else
                {
                    // Removing from the highest marked position down keeps the lower marked
                    // positions pointing at the same entries.
                    for (i = Removeitems.Count - 1; i >= 0; i--)
                    {
                        subsystem.m_peripheral.RemoveAt(Removeitems[i]);
                    }
                    return false; // indicate that the function was successful, for a rather loose definition of the word "successful"
                }
            }
            else
            {
                return true;
            }
        }


        /// <summary>
        /// Resolves derivedFrom at peripheral level and, through InheritsRegisters, inside each
        /// peripheral's registers and clusters. The first pass records every peripheral's position
        /// by name, resolves register and cluster inheritance inside that peripheral, and notes
        /// which peripherals derive from another. The second pass copies registers, description,
        /// group name and base address from the named source wherever the derived peripheral lacks
        /// them. Since all names are recorded first, a source can appear later in the file than the
        /// peripheral that names it. Pairs are handled in list order, so a source that is itself
        /// derived only passes on what it holds at that moment.
        /// </summary>
        public void InheritsComponents()
        {
            // Maps each peripheral name to its position. Hashtable.Add throws on a repeated or
            // null key, so two peripherals with the same name end the load with an exception.
            Hashtable PeripheralNames = new Hashtable();

            // Pairs of (position of the derived peripheral, name of its source). They are kept
            // until all names are known and resolved after the loop.
            List<KeyValuePair<int, string>> list_derivedElements = new List<KeyValuePair<int, string>>();
            // Maps cluster names to positions within the current peripheral only. It is cleared
            // after each peripheral, so a cluster can only derive from a sibling cluster.
            Hashtable clusterHashTable = new Hashtable();
            // Maps the position of each derived cluster to the name of its source, again only for
            // the current peripheral.
            Hashtable clusters_with_derivatedElements = new Hashtable();
            
            if (this.m_Top.m_peripherals != null)
            {
                if (this.m_Top.m_peripherals.m_peripheral.Count > 0)
                {
                    // collects derivective infos from peripherals
                    int count = 0;
                    foreach (Peripheral peripheral in m_Top.m_peripherals.m_peripheral)
                    {
                        // The position recorded here is the one used later to index m_peripheral,
                        // so the list must not be reordered between the two passes.
                        PeripheralNames.Add(peripheral.m_name, count);

                        // Only the position and the source name are saved here. The copy waits
                        // until every peripheral name is known.
                        if (peripheral.m_derivated != null)
                        {
                            KeyValuePair<int, string> value = new KeyValuePair<int, string>(count, peripheral.m_derivated);
                            list_derivedElements.Add(value);
                        }

                        if (peripheral.m_registers != null)
                            if (peripheral.m_registers.m_register.Count > 0)
                                InheritsRegisters(peripheral.m_registers.m_register, peripheral.m_name);

                        if (peripheral.m_registers != null)
                            if (peripheral.m_registers.m_cluster != null)
                                if (peripheral.m_registers.m_cluster.Count > 0)
                                {
                                    // Position of the current cluster in the peripheral's cluster
                                    // list, used as its key and to index the list later.
                                    int ClusterCounter = 0;

                                    foreach (Cluster c in peripheral.m_registers.m_cluster)
                                    {
                                        // A repeated cluster name is stored under the name plus
                                        // its position, so the first cluster keeps the plain name.
                                        // For example, two clusters named CH at positions 0 and 3
                                        // give the keys CH and CH3, and a derivedFrom of CH finds
                                        // position 0.
                                        if (clusterHashTable.Contains(c.m_name))
                                        {
                                            clusterHashTable.Add(c.m_name + ClusterCounter.ToString(), ClusterCounter);
                                        }
                                        else
                                        {
                                            clusterHashTable.Add(c.m_name, ClusterCounter);
                                        }


                                        if (c.m_derivated != null)
                                        {
                                            // The key is the position of the derived cluster,
                                            // which is used below to index the cluster list.
                                            clusters_with_derivatedElements.Add(ClusterCounter, c.m_derivated);
                                        }

                                        // The string begins with the peripheral name and a closing
                                        // quote, so that once InheritsRegisters wraps it in quotes
                                        // in a warning, it reads as the peripheral and then the
                                        // cluster name.
                                        string clusterName = peripheral.m_name + "' Cluster: " + c.m_name;
                                        if (c.m_register != null)
                                            if (c.m_register.Count > 0)
                                                InheritsRegisters(c.m_register, clusterName);

                                        ClusterCounter++;
                                    }

                                    // Runs after all clusters of this peripheral are indexed, so a
                                    // cluster can derive from a sibling that comes later in the
                                    // list.
                                    foreach (DictionaryEntry entry in clusters_with_derivatedElements)
                                    {
                                        int key = (int)entry.Key;
                                        string source_name = (string)entry.Value;

                                        int clusteriter = 0;
                                        try
                                        {
                                            // A missing source name makes the Hashtable return
                                            // null, and unboxing null to int throws. The catch
                                            // below turns that into a warning.
                                            clusteriter = (int)clusterHashTable[source_name];
                                            if (peripheral.m_registers.m_cluster[key].m_register == null)
                                            {
                                                // Only the register list is taken, and only when the
                                                // derived cluster has none. The assignment shares
                                                // the source's list object, so a change to one
                                                // cluster's registers shows in the other.
                                                peripheral.m_registers.m_cluster[key].m_register = peripheral.m_registers.m_cluster[clusteriter].m_register;
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            // The warning names the derived cluster and the
                                            // missing source, and the load goes on with that
                                            // cluster unchanged.
                                            this.SendMessage("Warning (Peripheral: '" + peripheral.m_name + "', Cluster: '" + peripheral.m_registers.m_cluster[key].m_name + "'): " + "Cluster is claimed to be derived from cluster '" + source_name + "' but cluster '" + source_name + "' cannot be found", this.messageQueueInternal, this.messageQueueMutexInternal);
                                        }
                                    }

                                    // Clearing here confines cluster lookups to the peripheral
                                    // just processed.
                                    clusters_with_derivatedElements.Clear();
                                    clusterHashTable.Clear();
                                }

                        count++;
                    } // end of foreach peripheral


                    // Second pass: every peripheral name is now known, so each recorded
                    // derivedFrom can be looked up.
                    foreach (KeyValuePair<int, string> pair in list_derivedElements)
                    {
                        int element_to_be_inherited = pair.Key;
                        string derived_from = pair.Value;

                        int peripheraliter = 0;
                        try
                        {
                            // As with clusters, an unknown source name unboxes null and throws,
                            // which lands in the catch and becomes a warning.
                            peripheraliter = (int)PeripheralNames[derived_from];
                            if (m_Top.m_peripherals.m_peripheral[element_to_be_inherited].m_registers == null)
                            {
                                // The derived peripheral gets the source's Registers object
                                // itself, not a copy. That sharing is why GenerateArrayRegister
                                // skips Registers objects it has already expanded.
                                m_Top.m_peripherals.m_peripheral[element_to_be_inherited].m_registers = m_Top.m_peripherals.m_peripheral[peripheraliter].m_registers;
                            }

                            if (m_Top.m_peripherals.m_peripheral[element_to_be_inherited].m_description == null)
                            {
                                m_Top.m_peripherals.m_peripheral[element_to_be_inherited].m_description = m_Top.m_peripherals.m_peripheral[peripheraliter].m_description;
                            }

                            if (m_Top.m_peripherals.m_peripheral[element_to_be_inherited].m_groupName == null)
                            {
                                // The group name is taken only when the source has one, so a null
                                // in both leaves the derived peripheral's group name null.
                                if (m_Top.m_peripherals.m_peripheral[peripheraliter].m_groupName != null)
                                {
                                    m_Top.m_peripherals.m_peripheral[element_to_be_inherited].m_groupName = m_Top.m_peripherals.m_peripheral[peripheraliter].m_groupName;
                                }
                            }

                            // A derived peripheral normally gives its own base address; the
                            // source's address is used only when none was given.
                            if (m_Top.m_peripherals.m_peripheral[element_to_be_inherited].m_baseaddr == null)
                            {
                                m_Top.m_peripherals.m_peripheral[element_to_be_inherited].m_baseaddr = m_Top.m_peripherals.m_peripheral[peripheraliter].m_baseaddr;
                            }
                        }
                        catch (Exception)
                        {
                            // This is the same guarded add that SendMessage performs: take the
                            // mutex, add the warning, release. Nothing is queued when the list or
                            // the mutex is missing.
                            if (messageQueueMutexInternal != null && this.messageQueueInternal != null)
                            {
                                messageQueueMutexInternal.WaitOne();
                                this.messageQueueInternal.Add("Warning (Peripheral: '" + m_Top.m_peripherals.m_peripheral[element_to_be_inherited].m_name + "'): " + "Peripheral is claimed to be derived from peripheral '" + derived_from + "' but peripheral '" + derived_from + "' cannot be found");
                                messageQueueMutexInternal.ReleaseMutex();
                            }
                        }
                    }

                    list_derivedElements.Clear();
                    PeripheralNames.Clear();
                }
            }
        }     

        /// <summary>
        /// Resolves inheritance inside one register list: it sets a default integer size where none
        /// was given, indexes registers by name, resolves enumerated-value and field derivedFrom
        /// inside each register, and then resolves register derivedFrom within the list. The
        /// peripheralName argument is used only in warning text.
        /// </summary>
        public void InheritsRegisters(List<Register> m_register, string peripheralName)
        {
            // Maps register names to positions in m_register. A repeated name is stored under the
            // name plus its position, so the first register keeps the plain name.
            Hashtable registersList = new Hashtable();
            // Field names of the current register only. This table and list_derivedValues are
            // cleared after each register, so a field can only derive from a sibling field.
            Hashtable FieldNames = new Hashtable();
            // Position of each derived register mapped to its source name. It is resolved after
            // the whole list has been indexed.
            Hashtable list_derivedElements = new Hashtable();
            Hashtable list_derivedValues = new Hashtable();
            // Enumerated-value names of the current field, mapped to their positions in that
            // field. This table and EnumValueLinkList are cleared after each field.
            Hashtable EnumValuesList = new Hashtable();
            // Position of each derived enumerated-value entry mapped either to its source name,
            // for a plain reference, or to its own key, for a dotted path.
            Hashtable EnumValueLinkList = new Hashtable();

            if (m_register.Count > 0)
            {
                int counter = 0;
                foreach (Register reg in m_register)
                {
                    // Only the integer size is set from the device here; the size string stays
                    // null. CheckAndUpdateRegistersSizes later fills that string from the device's
                    // size string.
                    if (reg.m_size == null)
                    {
                        reg.m_i_size = this.m_Top.m_i_size;
                    }
                    

                    // Keys follow the same scheme as clusters: for example, two registers named DR
                    // at positions 2 and 5 give DR and DR5, so a derivedFrom of DR finds position
                    // 2.
                    if (registersList.ContainsKey(reg.m_name))
                    {
                        registersList.Add(reg.m_name + counter.ToString(), counter);
                    }
                    else
                    {
                        registersList.Add(reg.m_name, counter);
                    }

                    if (reg.m_derivated != null)
                    {
                        list_derivedElements.Add(counter, reg.m_derivated);
                    }

                    if (reg.m_fields != null)
                    {
                        if (reg.m_fields.m_field.Count > 0)
                        {
                            int fieldCount = 0;
                            foreach (Field field in reg.m_fields.m_field)
                            {
                                // Repeated field names within one register get the position
                                // appended, like registers and clusters.
                                if (FieldNames.ContainsKey(field.m_name))
                                {
                                    FieldNames.Add(field.m_name + fieldCount.ToString(), fieldCount);
                                }
                                else
                                {
                                    FieldNames.Add(field.m_name, fieldCount);
                                }

                                if (field.m_derivated != null)
                                {
                                    // The key is the field's position within this register, which
                                    // is used below to index m_field.
                                    list_derivedValues.Add(fieldCount, field.m_derivated);
                                }



                                // next inheritance step - enumerated values                          
                                if (field.m_enumeratedValues != null)
                                {
                                    if (field.m_enumeratedValues.Count > 0)
                                    {
                                        // Holds the parts of the last dotted derivedFrom found
                                        // among this field's enumerated values; stays empty when
                                        // none has a dot. If several are dotted, only the last
                                        // one's path is kept.
                                        string[] derivativeInfo = new string[0];


                                        int enumvalue_counter = 0;
                                        foreach (EnumeratedValues enum_value in field.m_enumeratedValues)
                                        {
                                            string enumName;
                                            // A repeated enumerated-value name within the field
                                            // gets its position appended, so EnumValuesList keys
                                            // stay unique.
                                            if (EnumValuesList.Contains(enum_value.m_name))
                                            {
                                                enumName = enum_value.m_name + enumvalue_counter.ToString();
                                                EnumValuesList.Add(enumName, enumvalue_counter);
                                            }
                                            else
                                            {
                                                enumName = enum_value.m_name;
                                                EnumValuesList.Add(enumName, enumvalue_counter);
                                            }

                                            if (enum_value.m_derivated != null)
                                            {
                                                // A dotted reference is a path to enumerated values
                                                // elsewhere, and the number of parts decides where
                                                // to search. For example, A.B.C.D gives four parts:
                                                // peripheral, register, field, values name.
                                                if (enum_value.m_derivated.Contains("."))
                                                {
                                                    derivativeInfo = enum_value.m_derivated.Split('.');
                                                    // For a path, the link stores the entry's own key.
                                                    // FindValueInElementChain looks that key up to get
                                                    // this entry's own position, and copies from the
                                                    // source field's entry at that same position.
                                                    EnumValueLinkList.Add(enumvalue_counter, enumName);
                                                }
                                                else
                                                {
                                                    // A plain name refers to a sibling entry in the same
                                                    // field and is resolved in case 0 below.
                                                    EnumValueLinkList.Add(enumvalue_counter, enum_value.m_derivated);
                                                }
                                            }

                                            enumvalue_counter++;
                                        } //end of foreach enumerated values  

                                        // Four parts search every peripheral; three search the
                                        // registers of this list; two search the fields of this
                                        // register. Zero means no dotted reference, so all links
                                        // are resolved among this field's own entries. Any other
                                        // length matches no case and nothing is copied.
                                        switch (derivativeInfo.Length)
                                        {
                                            case 4:
                                                FindValueInElementChain(field, derivativeInfo, EnumValueLinkList, EnumValuesList);
                                                break;

                                            case 3:
                                                FindValueInElementChain(m_register, field, derivativeInfo, EnumValueLinkList, EnumValuesList);
                                                break;

                                            case 2:
                                                FindValueInElementChain(reg.m_fields.m_field, field, derivativeInfo, EnumValueLinkList, EnumValuesList);
                                                break;

                                            case 0:
                                                // Each link copies the value list of the named
                                                // sibling entry into the derived entry. The list
                                                // object is shared, not copied.
                                                foreach (DictionaryEntry entry in EnumValueLinkList)
                                                {
                                                    int key = (int)entry.Key;
                                                    string values = (string)entry.Value;
                                                    int fieldNumber = 0;

                                                    try
                                                    {
                                                        // An unknown name unboxes null and throws, which the
                                                        // catch turns into a warning naming the field and
                                                        // the missing name.
                                                        fieldNumber = (int)EnumValuesList[values];

                                                        field.m_enumeratedValues[key].m_enumeratedValue = field.m_enumeratedValues[fieldNumber].m_enumeratedValue;
                                                    }
                                                    catch (Exception)
                                                    {
                                                        this.SendMessage("Warning (Peripheral: '" + peripheralName + "', Register: '" + reg.m_name + "'): " + "Field '" + field.m_name + "' is claimed to be derived from field enumerated values '" + values + "' but enumerated value '" + values + "' cannot be found", this.messageQueueInternal, this.messageQueueMutexInternal);
                                                    }
                                                }
                                                break;
                                        }

                                        // Clearing after each field keeps enumerated-value lookups
                                        // within one field.
                                        EnumValueLinkList.Clear();
                                        EnumValuesList.Clear();
                                    }
                                }// end enumerated values


                                fieldCount++;
                            }

                            // Runs after every field of this register has been indexed and has had
                            // its enumerated values resolved, so a source field can come later in
                            // the register and is passed on already resolved.
                            foreach (DictionaryEntry entry in list_derivedValues)
                            {
                                int key = (int)entry.Key;
                                string values = (string)entry.Value;

                                int fieldNumber = 0;
                                try
                                {
                                    fieldNumber = (int)FieldNames[values];
                                    // Only the enumerated values are taken, and they replace
                                    // whatever the derived field had. The source's list object is
                                    // shared.
                                    reg.m_fields.m_field[key].m_enumeratedValues = reg.m_fields.m_field[fieldNumber].m_enumeratedValues;
                                }
                                catch (Exception)
                                {
                                    this.SendMessage("Warning (Peripheral: '" + peripheralName + "', Register: '" + reg.m_name + "'): " + "Field '" + reg.m_fields.m_field[key].m_name + "' is claimed to be derived from field '" + values + "' but field '" + values + "' cannot be found", this.messageQueueInternal, this.messageQueueMutexInternal);
                                }
                            }

                            // Clearing here keeps field lookups within the register just
                            // processed.
                            list_derivedValues.Clear();
                            FieldNames.Clear();
                        }
                    }

                    counter++;
                } // for each register pf register-container


                // Runs after the whole list is indexed, so a register can derive from one that
                // appears later.
                foreach (DictionaryEntry entry in list_derivedElements)
                {
                    int key = (int)entry.Key;
                    string values = (string)entry.Value;

                    int registerNumber = 0;
                    try
                    {
                        // An unknown source name unboxes null and throws, which the catch turns
                        // into a warning.
                        registerNumber = (int)registersList[values];

                        if ((m_register[key].m_fields == null) || (m_register[key].m_fields != null))
                        {
                            // The derived register gets the source's Fields object itself,
                            // replacing any fields it declared. Later field expansion of one
                            // register therefore affects the other.
                            m_register[key].m_fields = m_register[registerNumber].m_fields;
                        }

                        if (m_register[key].m_derivated == null)
                        {
                            m_register[key].m_derivated = m_register[registerNumber].m_derivated;
                        }

                        if (m_register[key].m_name == null)
                        {
                            m_register[key].m_name = m_register[registerNumber].m_name;
                        }

                        // An offset is normally given by the derived register; the source's offset
                        // is used only when it is missing.
                        if (m_register[key].m_offset == null)
                        {
                            m_register[key].m_offset = m_register[registerNumber].m_offset;
                        }

                        if (m_register[key].m_description == null)
                        {
                            m_register[key].m_description = m_register[registerNumber].m_description;
                        }

                        // The size string is taken when it is missing or when the integer size is
                        // zero. For example, a register with size 0 takes the source's size
                        // string.
                        if ((m_register[key].m_size == null) || (m_register[key].m_i_size == 0))
                        {
                            m_register[key].m_size = m_register[registerNumber].m_size;
                        }
                    }
                    catch (Exception)
                    {
                        // The warning names the derived register and the missing source, and the
                        // register keeps its own values.
                        this.SendMessage("Warning (Peripheral: '" + peripheralName + "', Register: '" + m_register[key].m_name + "'): " + "Register is claimed to be derived from register '" + values + "' but register '" + values + "' cannot be found", this.messageQueueInternal, this.messageQueueMutexInternal);
                    }
                } // end of foreach derived register

                list_derivedElements.Clear();
                registersList.Clear();
            }
        }

        /// <summary>
        /// Replaces each peripheral's registers with their expanded form and each top-level cluster
        /// with its expanded copies. Within those copies, the cluster's own registers are expanded
        /// too.
        /// </summary>
        public void GenerateArrayRegister()
        {
            // hier dimension bearbeitung

            // A derived peripheral shares its source's Registers object, which is expanded once.
            List<Registers> expanded = new List<Registers>();
            foreach (Peripheral p in m_Top.m_peripherals.m_peripheral)
            {
                // Skipping a Registers object already in the list keeps a source and its derived
                // peripherals from expanding the same object twice.
                if (p.m_registers == null || expanded.Contains(p.m_registers))
                    continue;
                expanded.Add(p.m_registers);

                if (p.m_registers != null)
                {
                    if (p.m_registers.m_register.Count > 0)
                    {
                        // The peripheral name is passed as the module name, so
                        // special_element_list entries for these registers must name the
                        // peripheral.
                        p.m_registers.m_register = GenerateNewRegisters(p.m_name, p.m_registers.m_register);
                    }
                }

                List<Cluster> clusterList = new List<Cluster>();
                if (p.m_registers != null)
                {
                    if (p.m_registers.m_cluster.Count > 0)
                    {
                        foreach (Cluster c in p.m_registers.m_cluster)
                        {
                            // ExpandCluster is given the cluster's integer offset narrowed to int,
                            // and each cluster it returns is put in the new list in place of the
                            // original.
                            foreach (Cluster clust in c.ExpandCluster((int)c.m_i_offset))
                            {
                                if (clust.m_register != null)
                                {
                                    if (clust.m_register.Count > 0)
                                    {
                                        // Each cluster copy's own name is the module name here, so
                                        // special_element_list entries have to name the copy for
                                        // its registers to match.
                                        clust.m_register = GenerateNewRegisters(clust.m_name, clust.m_register);
                                    }
                                }

                                clusterList.Add(clust);
                            }
                        }

                        // The flattened list replaces the original clusters only when there was at
                        // least one cluster.
                        p.m_registers.m_cluster = clusterList;
                    }
                }
            }
        }


        // this function is not equal of GenerateArrayRegister() - that's why only the needed parts are
        // included to prevent a normalization of the file
        public void GenerateArrayRegisterInCluster(List<Cluster> cList)
        {
            // Expands the registers of every cluster in the list and then recurses into each
            // cluster's nested clusters, so the recursion goes as deep as clusters are nested.
            foreach (Cluster c in cList)
            {
                // The cluster's own name is used as the module name for special_element_list
                // matching.
                c.m_register = GenerateNewRegisters(c.m_name, c.m_register);

                if (c.m_cluster != null && c.m_cluster.Count > 0)
                {
                    GenerateArrayRegisterInCluster(c.m_cluster);
                }
            }
        }


        /// <summary>
        /// Handles a two-part path: valuePath[0] names a field among the given fields, and
        /// valuePath[1] names enumerated values in that field. For each matching values entry,
        /// every link copies the source field's entry at the derived entry's own position, taken
        /// from EnumValuesList, into the derived entry.
        /// </summary>
        public void FindValueInElementChain(List<Field> field_, Field field, string[] valuePath, Hashtable enumValues_to_inherit, Hashtable EnumValuesList)
        {
            foreach (Field f in field_)
            {
                if (f.m_name == valuePath[0])
                {
                    foreach (EnumeratedValues ev in f.m_enumeratedValues)
                    {
                        if (ev.m_name == valuePath[1])
                        {
                            foreach (DictionaryEntry entry in enumValues_to_inherit)
                            {
                                int key = (int)entry.Key;
                                string values = (string)entry.Value;
                                // For a dotted link the stored value is the entry's own key, so
                                // fieldNumber is the derived entry's position and is used as an
                                // index into the source field's list.
                                int fieldNumber = (int)EnumValuesList[values];

                                field.m_enumeratedValues[key].m_enumeratedValue = f.m_enumeratedValues[fieldNumber].m_enumeratedValue;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles a three-part path: register name, field name and enumerated-values name,
        /// searched within the given register list. The copy works like the two-part overload, by
        /// matching position.
        /// </summary>
        public void FindValueInElementChain(List<Register> register_, Field field, string[] valuePath, Hashtable enumValues_to_inherit, Hashtable EnumValuesList)
        {
            foreach (Register r in register_)
            {
                if (r.m_name == valuePath[0])
                {
                    foreach (Field f in r.m_fields.m_field)
                    {
                        if (f.m_name == valuePath[1])
                        {
                            foreach (EnumeratedValues ev in f.m_enumeratedValues)
                            {
                                if (ev.m_name == valuePath[2])
                                {
                                    foreach (DictionaryEntry entry in enumValues_to_inherit)
                                    {
                                        int key = (int)entry.Key;
                                        string values = (string)entry.Value;
                                        int fieldNumber = (int)EnumValuesList[values];

                                        field.m_enumeratedValues[key].m_enumeratedValue = f.m_enumeratedValues[fieldNumber].m_enumeratedValue;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles a four-part path: peripheral name first, then register, field and
        /// enumerated-values name, searched across every peripheral of the device. The copy works
        /// as in the other overloads. It runs during InheritsComponents, so it sees other
        /// peripherals' registers as they stand at that point.
        /// </summary>
        public void FindValueInElementChain(Field field, string[] valuePath, Hashtable enumValues_to_inherit, Hashtable EnumValuesList)
        {
            foreach (Peripheral p in m_Top.m_peripherals.m_peripheral)
            {
                if (p.m_name == valuePath[0])
                {
                    foreach (Register r in p.m_registers.m_register)
                    {
                        if (r.m_name == valuePath[1])
                        {
                            foreach (Field f in r.m_fields.m_field)
                            {
                                if (f.m_name == valuePath[2])
                                {
                                    foreach (EnumeratedValues ev in f.m_enumeratedValues)
                                    {
                                        if (ev.m_name == valuePath[3])
                                        {
                                            foreach (DictionaryEntry entry in enumValues_to_inherit)
                                            {
                                                int key = (int)entry.Key;
                                                string values = (string)entry.Value;
                                                int fieldNumber = (int)EnumValuesList[values];

                                                field.m_enumeratedValues[key].m_enumeratedValue = f.m_enumeratedValues[fieldNumber].m_enumeratedValue;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }            

        /// <summary>
        /// Builds a new register list from input. Each register first gets its access overridden by
        /// any matching special_element_list entry, then takes dim data from its derivedFrom
        /// register. A register with dim above zero becomes m_i_dim new registers with indexed
        /// names and stepped offsets, and the original is dropped. Any other register passes
        /// through as the same object, with its fields expanded.
        /// </summary>
        public List<Register> GenerateNewRegisters(string moduleName, List<Register> input)
        {
            List<Register> output = new List<Register>();

            foreach (Register _register in input)
            {
                int number = 0;
                // Every entry is checked, so when several match, the last matching entry decides
                // the access type.
                while (number < m_settings.special_element_list.Count)
                {
                    string name = _register.m_name;

                    // Both the module and the register name are compared ignoring case. For
                    // example, an entry with module uart0, name DR and new_type hidden makes
                    // register DR of module UART0 hidden.
                    if (m_settings.special_element_list[number].module.ToLower() == moduleName.ToLower() && name.ToLower() == m_settings.special_element_list[number].name.ToLower())
                    {
                        // Only the first character of new_type, lowercased, is used. Any
                        // character other than h or w leaves the access type unchanged.
                        int type = m_settings.special_element_list[number].new_type.ToLower().Substring(0, 1).ToCharArray()[0];
                        // The char is widened to int, and the cases compare it against the char
                        // codes of h and w.
                        switch (type)
                        {
                            case 'h':
                                _register.m_e_access = Register.AccessType.Hidden;

                                break;

                            case 'w':
                                _register.m_e_access = Register.AccessType.WriteOnly;
                                break;
                        }
                    }

                    number++;
                }

                // The source is searched by exact name within this same input list. Its dim is
                // always taken, and its increment only when this register's own is zero. If
                // several registers share the name, the last one wins.
                if (_register.m_derivated != null)
                {
                    foreach(Register r in input)
                    {
                        if (r.m_name == _register.m_derivated)
                        {
                            _register.m_dim = r.m_dim;
                            if (_register.m_i_dimIncrement == 0)
                                _register.m_i_dimIncrement = r.m_i_dimIncrement;
                        }
                    }
                }

                // A register is expanded only when its integer dim is positive. A dim of zero or
                // less keeps it as a single register.
                if (_register.m_i_dim > 0)
                {
                    if (_register.m_i_dim > 0)
                    {
                        // A comma-separated dimIndex gives its items as the indexes. A hyphen
                        // anywhere in it makes the whole string a numeric range instead.
                        string delimiter = ",";
                        uint offset = 0;

                        char[] delimiterChars = delimiter.ToCharArray();
                        string[] indizes = null;
                        string[] displayName = null;
                        string[] derivated = null;
                        string[] descriptions = null;

                        bool fakeIndizes = false;

                        if ((_register.m_dimIndex != null) && (_register.m_dimIndex != ""))
                        {
                            // look for pattern in string
                            string dimIndex = _register.m_dimIndex;
                            dimIndex = dimIndex.Trim();
                            // Any hyphen switches to range mode. For example, A,B,C splits into
                            // three indexes, while 2-5 becomes a range.
                            for (int indexIterator = 0; indexIterator < dimIndex.Length; indexIterator++)
                            {
                                if (dimIndex[indexIterator] == '-')
                                {
                                    delimiter = "-";
                                    delimiterChars = delimiter.ToCharArray();
                                    break;
                                }
                            }


                            if (delimiter == ",")
                            {
                                indizes = dimIndex.Split(delimiterChars);
                            }
                            else
                            {
                                // divide the string into the patterns and fill the indizes array with the
                                // result   
                                string[] words = dimIndex.Split(delimiterChars);

                                // For "2-5" the array has length 4, and slots 0 to 3 hold "2" to "5".
                                indizes = new string[Convert.ToInt32(words[1]) - Convert.ToInt32(words[0]) + 1];

                                // The bounds are parsed with Convert.ToInt32, so a range with
                                // non-numeric bounds throws FormatException.
                                for (int i = Convert.ToInt32(words[0]); i <= Convert.ToInt32(words[1]); i++)
                                {
                                    indizes[i - Convert.ToInt32(words[0])] = i.ToString();
                                }
                            }
                        }
                        else
                        {
                            // Without dimIndex, the copy number i1 (0, 1, 2 and so on) serves as
                            // the index.
                            fakeIndizes = true;
                        }

                        uint dimIncrement = _register.m_i_dimIncrement;
                        string descrString = _register.m_name;

                        // Splitting on %s or %S gives the text around the index. For example,
                        // CH%s_CTRL gives CH and _CTRL, joined with 3 as CH3_CTRL. DATA%s gives
                        // only DATA, since empty parts are dropped, and the index is appended:
                        // DATA3. A name without %s also gets the index appended.
                        string[] namePart = descrString.Split(new string[] { "%s", "%S" }, StringSplitOptions.RemoveEmptyEntries);

                        if (_register.m_displayName != null)
                        {
                            descrString = _register.m_displayName;
                            // The display name is split the same way as the name so that it can
                            // take the same index.
                            displayName = descrString.Split(new string[] { "%s", "%S" }, StringSplitOptions.RemoveEmptyEntries);
                        }

                        if (_register.m_description != null)
                        {
                            descrString = _register.m_description;
                            descriptions = descrString.Split(new string[] { "%s", "%S" }, StringSplitOptions.RemoveEmptyEntries);
                        }


                        uint i1 = 0;

                        // One iteration makes one copy, numbered by i1 from zero up to m_i_dim
                        // minus one.
                        while (i1 < _register.m_i_dim)
                        {
                            Register _newRegister = new Register();

                            if (_register.m_derivated != null)
                            {
                                descrString = _register.m_derivated;
                                // The derivedFrom text is split the same way, so each copy can
                                // derive from the matching copy of its source.
                                derivated = descrString.Split(new string[] { "%s", "%S" }, StringSplitOptions.RemoveEmptyEntries);
                            }

                            // The offset is parsed again from the original text for each copy, and
                            // the text is always read as hex, with or without a 0x prefix. For
                            // example, 16 is read as 0x16.
                            if (_register.m_offset != null)
                            {
                                if (_register.m_offset.StartsWith("0x"))
                                {
                                    offset = UInt32.Parse(_register.m_offset.Substring(2), System.Globalization.NumberStyles.HexNumber);

                                }
                                else
                                {
                                    offset = UInt32.Parse(_register.m_offset, System.Globalization.NumberStyles.HexNumber);
                                }
                            }

                            // Each copy is moved by its number times the increment. For example,
                            // base 0x100, increment 4 and copy 2 give 0x108.
                            offset = offset + (i1 * dimIncrement);
                            // The offset is written back as 0x followed by uppercase hex digits,
                            // for example 0x10C.
                            _newRegister.m_offset = String.Format("0x{0:X}", offset);

                            if (_register.m_size != null)
                            {
                                _newRegister.m_size = _register.m_size;
                            }

                            _newRegister.m_i_size = _register.m_i_size;

                            if (_register.m_fields != null)
                            {
                                // The copy shares the original's Fields object rather than getting
                                // its own.
                                _newRegister.m_fields = _register.m_fields;
                            }

                            if (_register.m_readAction != null)
                            {
                                _newRegister.m_readAction = _register.m_readAction;
                            }

                            _newRegister.m_e_readAction = _register.m_e_readAction;

                            if (_register.m_access != null)
                            {
                                _newRegister.m_access = _register.m_access;
                            }

                            _newRegister.m_e_access = _register.m_e_access;

                            if (_register.m_dim != null)
                            {
                                _newRegister.m_dim = _register.m_dim;
                            }

                            if (_register.m_dimIncrement != null)
                            {
                                _newRegister.m_dimIncrement = _register.m_dimIncrement;
                            }
                            _newRegister.m_i_dimIncrement = _register.m_i_dimIncrement;

                            if (_register.m_dimIndex != null)
                            {
                                _newRegister.m_dimIndex = _register.m_dimIndex;
                            }

                            // Copies are named with their number when there is no dimIndex, and
                            // with the matching dimIndex item otherwise.
                            if (fakeIndizes)
                            {
                                if (namePart.Length > 1)
                                {
                                    // The number goes wherever %s stood; a single part gets the
                                    // number appended. For example, copy 1 of TX%sDATA is TX1DATA.
                                    _newRegister.m_name = String.Join((i1).ToString(), namePart);
                                }
                                else
                                {

                                    _newRegister.m_name = namePart[0] + i1.ToString();
                                }

                                if (_register.m_displayName != null)
                                {
                                    if (displayName.Length > 1)
                                    {
                                        _newRegister.m_displayName = String.Join((i1).ToString(), displayName);
                                    }
                                    else
                                    {
                                        _newRegister.m_displayName = displayName[0] + i1.ToString();
                                    }
                                }
                                    

                                // Array registers take the description text before the first %s,
                                // with no index, and none without a description.
                                _newRegister.m_description = descriptions?[0];

                                if (_register.m_derivated != null)
                                {
                                    if (derivated.Length > 1)
                                    {
                                        // Copy i1 derives from the source name with the same
                                        // index, for example copy 2 of a source named SRC%s
                                        // derives from SRC2.
                                        _newRegister.m_derivated = String.Join((i1).ToString(), derivated);
                                    }
                                    else
                                    {
                                        _newRegister.m_derivated = derivated[0] + i1.ToString();
                                    }
                                }
                            }
                            else
                            {
                                if (namePart.Length > 1)
                                {
                                    // The dimIndex item for this copy replaces %s. For example,
                                    // with indexes A and B, copy 1 of CH%s is named CHB.
                                    _newRegister.m_name = String.Join(indizes[i1], namePart);
                                }
                                else
                                {
                                    _newRegister.m_name = namePart[0] + indizes[i1];
                                }

                                if (_register.m_displayName != null)
                                {
                                    if (displayName.Length > 1)
                                    {
                                        _newRegister.m_displayName = String.Join(indizes[i1], displayName);
                                    }
                                    else
                                    {
                                        _newRegister.m_displayName = displayName[0] + indizes[i1];
                                    }
                                }

                                _newRegister.m_description = descriptions?[0];

                                if (_register.m_derivated != null)
                                {
                                    if (derivated.Length > 1)
                                    {
                                        _newRegister.m_derivated = String.Join(indizes[i1], derivated);
                                    }
                                    else
                                    {                                            
                                        _newRegister.m_derivated = derivated[0] + indizes[i1];
                                    }
                                }
                            }

                            if (_register.m_fields != null)
                            {
                                // Since the copy's Fields object is the original's, this
                                // assignment also replaces the original's field list, and every
                                // copy shares one list.
                                _newRegister.m_fields.m_field = GenerateNewFields(_register.m_fields.m_field);
                            }

                            output.Add(_newRegister);
                            i1 = i1 + 1;
                        }
                    }
                }
                else
                {
                    // A non-array register stays the same object; only its field list is replaced
                    // by the expanded one.
                    if (_register.m_fields != null)
                    {
                        _register.m_fields.m_field = GenerateNewFields(_register.m_fields.m_field);
                        output.Add(_register);
                    }
                    else
                    {
                        output.Add(_register);
                    }
                }
            }

            return output;
        }


        /// <summary>
        /// This returns a new list in which each field with dim &gt; 0 becomes m_i_dim fields
        /// shifted by dimIncrement bits. Other fields pass through as the same objects.
        /// </summary>
        public List<Field> GenerateNewFields(List<Field> input)
        {
            List<Field> output = new List<Field>();

            foreach (Field field in input)
            { 
                // A field is expanded only when its dim text is present and its integer dim is
                // positive; every other field passes through unchanged.
                if ((field.m_dim != null) && (field.m_i_dim > 0))
                {
                    string delimiter = ",";

                    char[] delimiterChars = delimiter.ToCharArray();
                    string[] indizes = null;
                    string[] namesToConvert = null;
                    string[] descriptions = null;

                    bool fakeIndizes = false;
                    // The indexes are derived from dimIndex the same way as for registers: comma
                    // items, or a numeric range when a hyphen is present, or copy numbers when
                    // there is none.
                    if ((field.m_dimIndex != null) && (field.m_dimIndex != ""))
                    {
                        // look for pattern in string
                        string dimIndex = field.m_dimIndex;
                        dimIndex = dimIndex.Trim();
                        for (int indexIterator = 0; indexIterator < dimIndex.Length; indexIterator++)
                        {
                            if (dimIndex[indexIterator] == '-')
                            {
                                delimiter = "-";
                                delimiterChars = delimiter.ToCharArray();
                                break;
                            }
                        }


                        if (delimiter == ",")
                        {
                            indizes = dimIndex.Split(delimiterChars);
                        }
                        else
                        {
                            // divide the string into the patterns and fill the indizes array with the
                            // result   
                            string[] words = dimIndex.Split(delimiterChars);

                            indizes = new string[Convert.ToInt32(words[1]) - Convert.ToInt32(words[0]) + 1];

                            for (int i = Convert.ToInt32(words[0]); i <= Convert.ToInt32(words[1]); i++)
                            {
                                indizes[i - Convert.ToInt32(words[0])] = i.ToString();
                            }
                        }
                    }
                    else
                    {
                        fakeIndizes = true;
                    }

                    string descrString = field.m_name;
                    // Splitting on %s follows the register rules; for example, EN%s gives EN, so
                    // copy 2 is named EN2.
                    string[] namePart = descrString.Split(new string[] { "%s", "%S" }, StringSplitOptions.RemoveEmptyEntries);

                    if (field.m_name != null)
                    {
                        descrString = field.m_name;
                        namesToConvert = descrString.Split(new string[] { "%s", "%S" }, StringSplitOptions.RemoveEmptyEntries);
                    }

                    if (field.m_description != null)
                    {
                        descrString = field.m_description;
                        descriptions = descrString.Split(new string[] { "%s", "%S" }, StringSplitOptions.RemoveEmptyEntries);
                    }

                    // Each copy moves the bit range by dimIncrement. For example, lsb 0, msb 3 and
                    // increment 4 give bits 0-3, 4-7 and 8-11. A null increment converts to 0, so
                    // every copy keeps the same bits. A field given by bitOffset and bitWidth starts
                    // from those.
                    int lsb = (int)(field.m_i_bitWidth > 0 ? field.m_i_bitOffset : field.m_i_lsb);
                    int msb = (int)(field.m_i_bitWidth > 0 ? field.m_i_bitOffset + field.m_i_bitWidth - 1 : field.m_i_msb);

                    uint i1 = 0;

                    while (i1 < field.m_i_dim)
                    {
                        Field newField = new Field();

                        newField.m_i_lsb = (uint)lsb; // LSB of bitfield (0 to 31)
                        newField.m_i_msb = (uint)msb; // MSB of bitfield (0 to 31)

                        // The shift is applied after the current copy has taken its bits, so the
                        // first copy keeps the original range. The increment text goes through
                        // Convert.ToInt32, so it has to be a plain decimal number; text such as
                        // 0x4 throws FormatException.
                        lsb = lsb + (Convert.ToInt32(field.m_dimIncrement));
                        msb = msb + (Convert.ToInt32(field.m_dimIncrement));

                        if (fakeIndizes)
                        {
                            if (namePart.Length > 1)
                            {
                                newField.m_name = String.Join((i1).ToString(), namePart);
                            }
                            else
                            {
                                newField.m_name = namePart[0] + i1.ToString();
                            }

                            if (field.m_name != null)
                            {
                                if (namesToConvert.Length > 1)
                                {
                                    newField.m_name = String.Join((i1).ToString(), namesToConvert);
                                }
                                else
                                {
                                    newField.m_name = namesToConvert[0] + i1.ToString();
                                }
                            }

                            // A description with %s takes the copy number in place; otherwise the
                            // number is appended with no space. For example, Enable gives Enable0
                            // and Enable1.
                            if (descriptions != null && descriptions.Length > 1)
                            {
                                newField.m_description = String.Join((i1).ToString(), descriptions);
                            }
                            else if (descriptions != null)
                            {
                                newField.m_description = descriptions[0] + i1.ToString();
                            }

                            if (field.m_enumeratedValues != null)
                            {
                                // Every copy shares the original's enumerated-values list.
                                newField.m_enumeratedValues = field.m_enumeratedValues;
                            }
                        }
                        else
                        {
                            if (namePart.Length > 1)
                            {
                                newField.m_name = String.Join(indizes[i1], namePart);
                            }
                            else
                            {
                                newField.m_name = namePart[0] + indizes[i1];
                            }

                            if (field.m_name != null)
                            {
                                if (namesToConvert.Length > 1)
                                {
                                    newField.m_name = String.Join(indizes[i1], namesToConvert);
                                }
                                else
                                {
                                    newField.m_name = namesToConvert[0] + indizes[i1];
                                }
                            }

                            if (descriptions != null && descriptions.Length > 1)
                            {
                                newField.m_description = String.Join(indizes[i1], descriptions);
                            }
                            else if (descriptions != null)
                            {
                                // Here the index is appended after a space. For example, Channel
                                // with indexes A and B gives Channel A and Channel B.
                                newField.m_description = descriptions[0] + " " + indizes[i1];
                            }                                
                            // As in the numbered branch, every copy shares the original's
                            // enumerated-values list.
                            newField.m_enumeratedValues = field.m_enumeratedValues;
                        }

                        output.Add(newField);
                        i1 = i1 + 1;
                    }
                }
                else
                {
                    output.Add(field);
                }
            }

            return output;
        }

        /// <summary>
        /// Gives every register without a size string, or with integer size zero, the device's size
        /// string. It walks peripheral registers, cluster registers, and the registers of clusters
        /// nested one level below those, and stops there.
        /// </summary>
        public void CheckAndUpdateRegistersSizes()
        {            
            foreach (Peripheral peripheral in m_Top.m_peripherals.m_peripheral)
            {
                if (peripheral.m_registers != null)
                {
                    if (peripheral.m_registers.m_register != null)
                    {
                        foreach (Register r in peripheral.m_registers.m_register)
                        {
                            // A zero integer size counts as missing, so a register given size 0
                            // also takes the device size.
                            if ((r.m_size == null) || (r.m_i_size == 0))
                            {
                                r.m_size = m_Top.m_size;
                            }
                        }
                    }

                    if (peripheral.m_registers.m_cluster != null)
                    {
                        foreach (Cluster c in peripheral.m_registers.m_cluster)
                        {
                            if (c.m_register != null)
                            {
                                foreach (Register r in c.m_register)
                                {
                                    if ((r.m_size == null) || (r.m_i_size == 0))
                                    {
                                        r.m_size = m_Top.m_size;
                                    }
                                }
                            }

                            if (c.m_cluster != null)
                            {
                                foreach (Cluster cluster in c.m_cluster)
                                {
                                    if (cluster.m_register != null)
                                    {
                                        foreach (Register r in cluster.m_register)
                                        {
                                            if ((r.m_size == null) || (r.m_i_size == 0))
                                            {
                                                r.m_size = m_Top.m_size;
                                            }
                                        }
                                    }
                                }
                            }


                        }
                    }
                }
            }
        }

        /// <summary>
        /// Queues one message under the mutex. When the list or the mutex is null, the message is
        /// dropped without any error.
        /// </summary>
        public void SendMessage(string message, List<String> messageQueue, System.Threading.Mutex messageQueueMutex)
        {
            if (messageQueue != null && messageQueueMutex != null)
            {
                // WaitOne blocks until this thread owns the mutex, and ReleaseMutex has to be
                // called from that same thread, so the wait, add and release stay together here.
                messageQueueMutex.WaitOne();
                messageQueue.Add(message);
                messageQueueMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Receives validation events from the reader while Deserialize runs. Problems on a node
        /// named schemaVersion are thrown back and end the load; every other problem becomes a
        /// queued warning with its line and column.
        /// </summary>
        public void HandleValidationWarnings(object sender, ValidationEventArgs args)
        {
            XmlSchemaValidationException e = args.Exception as XmlSchemaValidationException;

            // The reader's current node name is taken at the moment of the event, so only a
            // problem reported on schemaVersion matches. XmlSerializer wraps the rethrown
            // exception in an InvalidOperationException.
            if ((sender as System.Xml.XmlReader).Name == "schemaVersion")
            {
                throw args.Exception;
            }

            string warning = "Warning (" + (e.LineNumber - PrependedLineCount) + ", " + e.LinePosition + ") in " + e.SourceUri + ": " + args.Message;

            // The same guarded add as SendMessage: the warning is queued only when both the list
            // and the mutex were supplied.
            if (messageQueueMutexInternal != null && messageQueueInternal != null)
            {
                messageQueueMutexInternal.WaitOne();
                messageQueueInternal.Add(warning);
                messageQueueMutexInternal.ReleaseMutex();
            }
        }
    }//end class
}
