/*
 * Loads a top-level architecture XML and a list of per-module XMLs into object trees, checking
 * each against a schema read from the assembly's resources. It then writes peripheral description
 * files (.per, or .p with .ph includes) and the matching menu files (.men or .m). LoadXMLs must
 * run first, because it fills mSubSystems, mComponents, mName and the headers that every later
 * step reads. UpdateFrom can then merge further loaded documents into this one. It tags
 * subsystems, containers and slices with cpuis conditions and counts how many inputs hold each
 * one. compileAndWrite validates the data, sorts it as configured and walks the top subsystems. It
 * writes tree, sif and repeat blocks to the peripheral writers and wraps the menu lines it
 * collects in popup and if blocks.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Resources;
using System.Reflection;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace perfilexmllib
{
	/// <summary>
	/// Holds one loaded document and all the state that loading, merging, validation and output
	/// share. The methods change these public lists in place, so sorting, merging and the name
	/// rewriting in compileAndWrite alter the loaded data itself.
	/// </summary>
	public class PerfileXML
	{
		/// <summary>
		/// Top-level subsystems from the top XML; each can nest further SubSystems and
		/// SubSystemContainers, and each container refers to a module by id.
		/// </summary>
		public List<SubSystem> mSubSystems;
		/// <summary>
		/// Identifier of the top XML; it becomes the title of the outer menu popup and the device
		/// name inside cpuis conditions when documents are merged.
		/// </summary>
		public string mName;

		/// <summary>
		/// Modules from the per-module XMLs, found again by matching a container's id against
		/// Module.id.
		/// </summary>
		public List<Module> mComponents;
		/// <summary>
		/// Resource text passed unchanged to every container's CompileAndWrite call.
		/// </summary>
		public string mSvnHeader;
		/// <summary>
		/// Written at the top of the .p file; it holds the load time and the file name given to
		/// LoadXMLs.
		/// </summary>
		public string mPHeader;
		/// <summary>
		/// The same header built with the menu file name and without the document line; written at
		/// the top of the .m file.
		/// </summary>
		public string mMHeader;
		public string mConfigLine;

		public PerfileXML()
		{
			mConfigLine = "\n\nconfig 16. 8.\n";
		}

		/**
		 * Loads XML data given using serialization process into memory using documents' xsds.
		 */
		public void LoadXMLs(List<string> XMLs, List<string> XMLsNames, string TopXML, string TopXMLID, string exportNotice, List<string> messageQueue, Mutex messageQueueMutex, string file_name)
		{
			StringReader TopXMLReader;
			StringReader xsdTopReaderString;
			StringReader xsdModuleReaderString;
			int i;
			// XMLs and XMLsNames are parallel lists: the name at the same index labels the
			// progress message and any error for that module. Schema, parse and validation
			// failures are rethrown as PerfileXMLException with the source in front, and
			// ThreadAbortException is passed on without being wrapped.
			ResourceManager resources = new ResourceManager("perfilexmllib.xsds", Assembly.GetExecutingAssembly());

			string XMLschemaTop = (string)resources.GetObject("top");
			string XMLschemaIpcore = (string)resources.GetObject("module");
			String pheader;

			// Both headers come from the same resource set as the two schemas; pheader carries
			// placeholders in angle brackets that are filled in below.
			mSvnHeader = (string)resources.GetObject("svnheader");
			pheader = (string)resources.GetObject("pheader");

			// Every date part is read from one moment.
			DateTime now = DateTime.Now;
			// Each part is zero padded, so March with a fourth-day date gives month "03" and day
			// "04".
			pheader = pheader.Replace("<year>", now.Year.ToString("0000"));
			pheader = pheader.Replace("<month>", now.Month.ToString("00"));
			pheader = pheader.Replace("<day>", now.Day.ToString("00"));
			pheader = pheader.Replace("<hour>", now.Hour.ToString("00"));
			pheader = pheader.Replace("<minute>", now.Minute.ToString("00"));
			pheader = pheader.Replace("<second>", now.Second.ToString("00"));

			// The .p header keeps the name exactly as passed in; only the .m header below uses the
			// rewritten name.
			mPHeader = pheader.Replace("<pfilename>", file_name).Replace("<file_type>", "On-Chip Peripherals");

			// Turns the .p name into the .m name: "perabc.p" becomes "menabc.p", then loses its
			// last two characters ("menabc") and gains ".m", giving "menabc.m". A name without the
			// "per" prefix only has its last two characters replaced, so "abc.p" gives "abc.m".
			if (file_name.StartsWith("per"))
			{
				file_name = file_name.Substring(3);
				file_name = file_name.Insert(0, "men");
			}
			file_name = file_name.Substring(0, file_name.Length - 2);
			file_name = file_name.Insert(file_name.Length, ".m");

			mMHeader = pheader.Replace("<pfilename>", file_name);
			// The document line is removed only when it matches this text exactly, including the
			// CR LF ending.
			mMHeader = mMHeader.Replace("; @Doc: XML generated based on: <doc>\r\n", "").Replace("<file_type>", "Specific Menu");


			/**
			 * XML Schemes and Stream Readers for schemes
			 */
			TopXMLReader = new StringReader(TopXML);

			xsdTopReaderString = new StringReader(XMLschemaTop);
			xsdModuleReaderString = new StringReader(XMLschemaIpcore);


			// Set schema for Top
			XmlRootAttribute xRootTop = new XmlRootAttribute();
			// The serializer expects a root element named Top, whose children become the
			// List<SubSystem>.
			xRootTop.ElementName = "Top";
			xRootTop.IsNullable = true;
			XmlReaderSettings xsettingsTop = new XmlReaderSettings();

			/**
			 * Validate and load the first component
			 */
			try
			{
				// With a null target namespace, the schema's own targetNamespace is used; a
				// malformed schema fails here, before any document is read.
				xsettingsTop.Schemas.Add(null, new XmlTextReader(xsdTopReaderString));
			}
			catch (XmlException e)
			{
				throw new PerfileXMLException(e, e.SourceUri + ": " + e.Message);
			}
			catch (XmlSchemaException e)
			{
				throw new PerfileXMLException(e, e.SourceUri + ": " + e.Message);
			}
			catch (ThreadAbortException e)
			{
				throw e;
			}
			catch (Exception e)
			{
				throw new PerfileXMLException(e, e.Message);
			}

			// A reader created from these settings validates as it reads, so a schema violation in
			// the top XML comes out of Deserialize below and gets TopXMLID in front of its
			// message.
			xsettingsTop.ValidationType = ValidationType.Schema;
			xsettingsTop.IgnoreWhitespace = true;

			XmlReader TopReader = null;

			XmlSerializer serializerTop = new XmlSerializer(typeof(List<SubSystem>), xRootTop);
			try
			{
				TopReader = XmlReader.Create(TopXMLReader, xsettingsTop);
			}
			catch (Exception e)
			{
				throw new PerfileXMLException(e, TopXMLID + ": " + e.Message);
			}

			try
			{
				SendMessage("Loading top architecture '" + TopXMLID + "' from intermediate format", messageQueue, messageQueueMutex);
				// mName is set only after the top tree has loaded successfully.
				mSubSystems = (List<SubSystem>)serializerTop.Deserialize(TopReader);
				mName = TopXMLID;
			}
			catch (ThreadAbortException e)
			{
				throw e;
			}
			catch (Exception e)
			{
				throw new PerfileXMLException(e, TopXMLID + ": " + e.Message);
			}



			// mComponents is replaced rather than cleared, so a second call to LoadXMLs drops the
			// modules of the earlier call.
			mComponents = new List<Module>();


			/**
			 * Validate and load all components
			 */

			// Set schema for Module (ip core)
			XmlRootAttribute xRootModule = new XmlRootAttribute();
			// Each module XML must have the root element IPCore and becomes exactly one Module.
			xRootModule.ElementName = "IPCore";
			xRootModule.IsNullable = true;
			XmlReaderSettings xsettingsModule = new XmlReaderSettings();


			try
			{
				xsettingsModule.Schemas.Add(null, new XmlTextReader(xsdModuleReaderString));
			}
			catch (XmlException e)
			{
				throw new PerfileXMLException(e, e.SourceUri + ": " + e.Message);
			}
			catch (XmlSchemaException e)
			{
				throw new PerfileXMLException(e, e.SourceUri + ": " + e.Message);
			}
			catch (ThreadAbortException e)
			{
				throw e;
			}
			catch (Exception e)
			{
				throw new PerfileXMLException(e, e.Message);
			}

			xsettingsModule.ValidationType = ValidationType.Schema;
			xsettingsModule.IgnoreWhitespace = true;

			// Modules are appended in the order of XMLs. The first module that fails stops the
			// loop, and the modules loaded before it stay in mComponents.
			for (i = 0; i < XMLs.Count; i++)
			{
				XmlSerializer serializerModule = new XmlSerializer(typeof(Module), xRootModule);

				XmlReader readerModule = XmlReader.Create(new StringReader(XMLs[i]), xsettingsModule);

				try
				{
					SendMessage("Loading module '" + XMLsNames[i] + "' from intermediate format", messageQueue, messageQueueMutex);
					mComponents.Add((Module)serializerModule.Deserialize(readerModule));
				}
				catch (ThreadAbortException e)
				{
					throw e;
				}
				catch (System.Xml.Schema.XmlSchemaValidationException e)
				{
					throw new PerfileXMLException(e, XMLsNames[i] + ": " + e.Message);
				}
				catch (Exception e)
				{
					throw new PerfileXMLException(e, XMLsNames[i] + ": " + e.Message);
				}
			}
		}


		/**
		 * Checks wether top xml mapping to ip cores done by users are valid
		 *
		 * Throws an exception naming the first top module that has no matching ip core
		 */
		public void ValidateTopModules(SubSystem sub)
		{
			// Recurses through nested subsystems and ignores items of any other type. Each
			// container must match a module in mComponents by id, so this has to run after
			// LoadXMLs; the search is linear for every container.
			foreach (object temp in sub.Items)
			{
				if (temp.GetType() == typeof(SubSystem))
					ValidateTopModules((SubSystem)temp);
				else if (temp.GetType() == typeof(SubSystemContainer))
				{
					SubSystemContainer subsystemContainer = (SubSystemContainer)temp;

					bool found = false;
					foreach(Module module in mComponents)
					{
						if (module.id == subsystemContainer.id)
						{
							found = true;
							break;
						}
					}

					if (!found)
					{
						string message;
						// The error names the container by ShortName, else by LongName, else by id
						// alone. For example, ShortName "UART1" with id "m7" gives "Top module
						// UART1 (id: m7) not found".
						if (!string.IsNullOrEmpty(subsystemContainer.ShortName))
							message = subsystemContainer.ShortName  + " (id: " + subsystemContainer.id + ")";
						else if (!string.IsNullOrEmpty(subsystemContainer.LongName))
							message = subsystemContainer.LongName + " (id: " + subsystemContainer.id + ")";
						else
							message = "with id " + subsystemContainer.id;

						throw new PerfileXMLException( null, "Top module " + message + " not found" );
					}
				}
			}
		}


		/**
		 * Checks wether ip cores are defined correctly.
		 *
		 * Throws an exception describing the first error found
		 */
		public void ValidateIPCores()
		{
			// Stops at the first module with an error, because ValidateIPCore throws on it.
			foreach (Module module in mComponents)
			{
				ValidateIPCore(module);
			}
		}


		/**
		 * Checks wether ip core is defined correctly.
		 */
		public void ValidateIPCore(Module module)
		{
			// Only direct items of type SubModuleContainer are checked; nested SubModule items are
			// passed over here. A null SubModules or Items leaves nothing to check.
			if ((module.SubModules != null) && (module.SubModules.Items != null))
			{
				foreach (object item in module.SubModules.Items)
				{
					if (item.GetType() == typeof(SubModuleContainer))
					{
						SubModuleContainer subModuleContainer = (SubModuleContainer)item;
						if (subModuleContainer.registers.Items != null)
							foreach (Register register in subModuleContainer.registers.Items)
							{
								uint computedSize = register.mSize;

								// A register of size 4 at offset 12 fits a slice of size 16, since
								// 4 + 12 = 16 is not greater. Size 8 at the same offset gives 20
								// and throws.
								if (computedSize + register.mOffset > subModuleContainer.mSize)
								{
									throw new PerfileXMLException(null, "IPCore " + module.id + ": Register '" + register.ShortName + "' overlaps Slice boundary");
								}

								if (register.Fields != null)
									if (register.Fields.Items != null)
									{
										// The register size counts bytes here, so a size of 4
										// allows bit indexes 0 to 31.
										int registerMaximumUsedBitIndex = (int)computedSize * 8 - 1;

										foreach (Field field in register.Fields.Items)
										{
											ushort upperBitIndex = field.mUpperRange;
											ushort lowerBitIndex = field.mLowerRange;

											// Range order is checked first, so a reversed range is
											// reported as such even when it also lies outside the
											// register.
											if( upperBitIndex < lowerBitIndex )
											{
												throw new PerfileXMLException(null, "IPCore " + module.id + ": Field '" + field.ShortName + "' in register '" + register.ShortName + "' has upper range value smaller than lower range value" );
											}

											// For a 4-byte register, a field 31..28 passes while
											// 32..28 throws.
											if (upperBitIndex > registerMaximumUsedBitIndex || lowerBitIndex > registerMaximumUsedBitIndex)
											{
												throw new PerfileXMLException(null, "IPCore " + module.id + ": Field '" + field.ShortName + "' overlaps size of register '" + register.ShortName + "'");
											}

											if (field.Values != null)
												if (field.Values.Items != null)
												{
													FieldValuesEntry[] field_values = field.Values.Items;

													// The number of values a field of this width can
													// encode: range 3..1 is 3 bits wide, so at most 1 <<
													// 3 = 8 entries are allowed.
													ulong num_values = 1ul << (upperBitIndex - lowerBitIndex + 1);

													// This sorts field.Values.Items in place, because it
													// is the same array, so validation also reorders the
													// entries that the output later sees. The duplicate
													// check below compares neighbours only, so it
													// depends on this sort putting equal mValue entries
													// next to each other.
													System.Array.Sort(field_values);

													if ((ulong)field_values.Length > num_values)
													{
														throw new PerfileXMLException(null, "IPCore " + module.id + ": Field '" + field.ShortName + "' in register '" + register.ShortName + "' contains too many values");
													}

													uint prev_val = uint.MaxValue;
													int i;
													for (i = 0; i < field_values.Length; i++)
													{
														uint val = field_values[i].mValue;
														if (prev_val == val)
														{
															throw new PerfileXMLException(null, "IPCore " + module.id + ": Field '" + field.ShortName + "' in register '" + register.ShortName + "' contains multiple entries with the same value");
														}
														prev_val = val;
													}
												}
										}
									}
							}
					}
				}
			}
		}


		/**
		 * Performs sorting as defined by user.
		 */
		public void Sort(PerfileXMLCompilationSettings settings)
		{
			// Only the top-level subsystems and their direct items are reordered; the order inside
			// nested subsystems stays as loaded.
			if (settings.sortTopModules)
			{
				mSubSystems.Sort(new Alphabetically());
				foreach (SubSystem topSubSystem in mSubSystems)
				{
					Array.Sort(topSubSystem.Items, new SubTreeAlphabetically());
				}
			}

			if (settings.sortFields)
			{
				// Modules themselves are not reordered; only the fields inside their registers
				// are.
				foreach (Module module in mComponents)
				{
					SortSlices(settings, module.SubModules);
				}
			}
		}


		/**
		 * Sorts module entries
		 */
		public void SortSlices(PerfileXMLCompilationSettings settings, SubModule slices)
		{
			// Recurses into nested SubModule items. Registers keep their order, and only the
			// fields of each register are sorted with their default comparison, then reversed when
			// sortModeDescending is set.
			if (slices != null)
			{
				uint j;
				if (slices.Items != null)
					foreach (object item in slices.Items)
					{
						if (item.GetType() == typeof(SubModuleContainer))
						{
							if (((SubModuleContainer)item).registers.Items != null)
								for (j = 0; j < ((SubModuleContainer)item).registers.Items.Length; j++)
								{
									Register register = ((SubModuleContainer)item).registers.Items[j];
									if (register.Fields != null)
										if (register.Fields.Items != null)
										{
											Array.Sort(register.Fields.Items);

											if (settings.sortModeDescending)
											{
												Array.Reverse(register.Fields.Items);
											}
										}
								}
						}
						if (item.GetType() == typeof(SubModule))
						{
							SubModule sliceContainer = (SubModule)item;
							SortSlices(settings, sliceContainer);
						}
					}
			}
		}


		/**
		 * Writes menu (*.men) and perfile (*.per) files
		 */
		public void compileAndWrite(PerfileXMLCompilationSettings settings, List<string> messageQueue, Mutex messageQueueMutex, string requestor)
		{
			// A writer stays null unless the settings ask for it: PER and MEN with createPER, P
			// and M with createPandPHs. Every write below checks for null, so either pair can be
			// produced alone. P and PER indentation is tracked by mDeep and d; M and MEN
			// indentation by mTreeDepth and t.
			StreamWriter PER_StreamWriter = null;
			StreamWriter P_StreamWriter = null;
			StreamWriter M_StreamWriter = null;
			StreamWriter MEN_StreamWriter = null;
			// Pairs of entries: an even index holds an upper-case subsystem name and the next
			// index holds the label that replaces it. The lookup below stops at the first match,
			// so a name listed twice always gets its first label.
			string[] abbrev = { "AIPSTZ", "AIPSTZ (AHB to IP Bridge Trust Zone)",
								"SDMAARM", "SDMAARM (Smart Direct Memory Access - Arm Platform)",
								"APBH", "APBH (AHB-to-APBH Bridge with DMA)",
								"BCH", "BCH (62BIT Correcting ECC Accelrator)",
								"SPBA", "SPBA (Shared Peripheral Bus Arbiter)",
								"GPMI", "GPMI (General Purpose Media Interface)",
								"DDRC", "DDRC (DDR Controller)",
								"IOMUXC_GPR", "IOMUXC_GPR (IOMUX Controller General Purpose Registers)",
								"IOMUXC", "IOMUXC (IOMUX Controller)",
								"EVADC", "EVADC (Enhanced Versatile Analog-to-Digital Converter)",
								"QSPI", "QSPI (Queued Synchronous Peripheral Interface)",
								"CCM", "CCM (Clock Controller Module)",
								"STM", "STM (System Timer)",
								"INT", "INT (Interrupt Router)",
								"CPU", "CPU (CPU Subsystem)",
								"FlexCAN", "FlexCAN (Controller Area Network)",
								"GPT", "GPT (General Purpose Timer)",
								"PMU", "PMU (Program Memory Unit)",
								"ADAS", "ADAS (Advanced Driver Assistance Subsystem)",
								"PFI", "PFI (Program Flash Interface)",
								"FCE", "FCE (Flexible CRC Engine)",
								"MTU", "MTU (Memory Test Unit)",
								"SENT", "SENT (Single Edge Nibble Transmission)",
								"GTM", "GTM (Generic Timer Module)",
								"SCU", "SCU (System Control Unit)",
								"ERAY", "ERAY (FlexRay Protocol Controller)",
								"HSM", "HSM (Hardware Security Module)",
								"SBCU", "SBCU System Bus Control Unit",
								"PMS", "PMS (Power Management System)",
								"SRC", "SRC (System Reset Controller)",
								"EBU", "EBU (External Bus Unit)",
								"NVM", "NVM (Non Volatile Memory)",
								"FSI", "FSI (Flash Standard Interface)",
								"DMU", "DMU (Data Memory Unit)",
								"I2C", "I2C (Inter-Integrated Circuit)",
								"I2S", "I2S (Inter-Integrated Sound Bus Controller)",
								"SEMA4", "SEMA4 (Semaphore)",
								"RDC_SEMAPHORE", "RDC_SEMAPHORE (Resources Domain Controller Semaphore)",
								"SNVS", "SVNS (Secure Non-Volatile Storage)",
								"ECSPI", "ECSPI (Enhanced Configurable SPI)",
								"EDSADC", "EDSADC (Enhanced Delta-Sigma Analog-to-Digital Converter)",
								"EVADC", "EVADC (Enhanced Versatile Analog-to-Digital Converter)",
								"TMU", "TMU (Thermal Monitoring Unit)",
								"EMEMMPU", "EMEM MPU (Local Memory Interface)",
								"PWM", "PWM (Pulse-Width Modulator)",
								"ENET", "ENET (Ethernet MAC)",
								"SPDIF", "SPDIF (Sony/Philips Digital Interface)",
								"LCDIF", "LCDIF (LCD Interface)",
								"USBNC", "USBNC (Universal Serial Bus)",
								"USB", "USB (Universal Serial Bus)",
								"MUA", "MUA (Messaging Unit Processor A-side)",
								"MUB", "MUB (Messaging Unit Processor B-side)",
								"SIO", "SIO (SuperIO Controller)",
								"MIPI_CSI", "MIPI_CSI (MIPI CSI Host Controller)",
								"MIPI_DSI", "MIPI_DSI (MIPI DSI Host Controller)",
								"USDHC", "USDHC (Ultra Secured Digital Host Controller)",
								"PECI", "PECI (PECI Controller)",
								"PCIE", "PCIE (PCI Express Interface)",
								"UART", "UART (Universal Asynchronous Receiver/Transmitter)",
								"WDOG", "WDOG (Watchdog Timer Unit)",
								"WDT", "WDT (Watchdog Timer Unit)",
								"VPU_G2", "VPU_G2 (Video Processing Unit)",
								"VMC", "VMC (Volatile Memory Controller)",
								"CRYPTOCELL", "CRYPTOCELL (ARM TrustZone CryptoCell Register Interface)",
								"NVMC", "NVMC (Non-volatile Memory Controller)",
								"KMU", "KMU (Key Management Unit)",
								"USBREG", "USBREG (USB Regulator)",
								"USBD", "USBD (Universal Serial Bus Device)",
								"QDEC", "QDEC (Quadrature Decoder)",
								"IPC", "IPC (Interprocessor Communication)",
								"PDM", "PDM (Pulse Density Modulation (Digital Microphone) Interface)",
								"LPCOMP", "LPCOMP (Low-power Comparator)",
								"RTC", "RTC (Real-time Counter)",
								"TIMER", "TIMER (Timer/Counter)",
								"SPIM", "SPIM (Serial Peripheral Interface Master with EasyDMA)",
								"SPIS", "SPIS (Serial Peripheral Interface Slave with EasyDMA)",
								"TWIM", "TWIM (I2C compatible Two-Wire Master Interface with EasyDMA)",
								"TWIS", "TWIS (I2C compatible Two-Wire Slave Interface with EasyDMA)",
								"GPIOTE", "GPIOTE (PIO Tasks and Events)",
								"UARTE", "UARTE (UART with EasyDMA)",
								"FPU", "FPU (FPU Control Peripheral)",
								"TAD", "TAD (Trace and Debug Control)",
								"CTI", "CTI (Cross-Trigger Interface Control)",
								"UICR", "UICR (User Information Configuration Registers)",
								"FICR", "FICR (Factory Information Configuration Registers)",
								"DCNF", "DCNF (Domain Configuration Management)",
								"RESET", "RESET (Reset Control)",
								"CLOCK", "CLOCK (Clock Management)",
								"POWER", "POWER (Power Control)",
								"OSCILLATORS", "OSCILLATORS (Oscillator Control)",
								"REGULATORS", "REGULATORS (Voltage Regulators)",
								"CTRLAPPERI", "CTRLAPPERI (Control Access Port)",
								"SPU", "SPU (System Protection Unit)",
								"EGU", "EGU (Event Generator Unit)",
								"COMP", "COMP (Comparator)",
								"NFCT", "NFCT (NFC-A Compatible Radio)",
								"VREQCTRL", "VREQCTRL (Voltage Request Control)",
								"RADIO", "RADIO (2.4 GHz Radio)",
								"RNG", "RNG (Random Number Generator)",
								"ECB", "ECB (AES ECB Mode Encryption)",
								"AAR", "AAR (Accelerated Address Resolver)",
								"TEMP", "TEMP (Temperature Sensor)",
								"SWI", "SWI (Software Interrupt)",
								"ACL", "ACL (Access Control Lists)",
								"CC_HOST_RGF", "CC_HOST_RGF (CRYPTOCELL HOST_RGF Interface)",
								"SAADC", "SAADC (Analog to Digital Converter)",
								"DPPIC", "DPPIC (Distributed Programmable Peripheral Interconnect Controller)",
								"GPIO", "GPIO (General Purpose I/O Ports And Peripheral I/O Lines)"
							  };
			// The same guarded append as SendMessage, with the requestor added to the text.
			string message = "Validating modules...[" + requestor + "]";
			if (messageQueue != null && messageQueueMutex != null)
			{
				messageQueueMutex.WaitOne();
				messageQueue.Add(message);
				messageQueueMutex.ReleaseMutex();
			}


			// Validation runs before anything is written, so a missing module or a bad register
			// layout throws before any output file is created.
			foreach (SubSystem topSubSystem in mSubSystems)
			{
				ValidateTopModules(topSubSystem);
			}
			ValidateIPCores();

			// Sorting runs before the merging and writing below, so the output follows the
			// configured order.
			Sort(settings);
			string per_filename = null;
			string m_filename = null;

			// The menu file names are derived from whichever output name is active; when neither
			// output is requested, "menufile.men" is used.
			if (settings.createPER)
			{
				per_filename = settings.outputPerFilename;
			}
			else if (settings.createPandPHs)
			{
				per_filename = settings.outputPFilename;
			}
			else
			{
				per_filename = "menufile.men";
			}

			// For example, "perabc.per" becomes "menabc.per", then "menabc.men", and m_filename
			// becomes "menabc.m". The default "menufile.men" keeps its name and gives
			// "menufile.m".
			if (per_filename.StartsWith("per"))
			{
				per_filename = per_filename.Substring(3);
				per_filename = per_filename.Insert(0, "men");
			}

			if (per_filename.EndsWith(".per"))
			{
				per_filename = per_filename.Remove(per_filename.Length - 3);
				per_filename = per_filename + "men";
			}
			else if (per_filename.EndsWith(".p"))
			{
				per_filename = per_filename.Remove(per_filename.Length - 1);
				per_filename = per_filename + "men";
			}

			// m_filename is set only when the rewritten name ends in ".men".
			if (per_filename.EndsWith(".men"))
			{
				m_filename = per_filename.Remove(per_filename.Length - 2);
			}

			// check if user wants to create per file for us
			if (settings.createPER)
			{
				// check output directory
				if (!Directory.Exists(settings.outputPath))
				{
					try
					{
						Directory.CreateDirectory(settings.outputPath);
					}
					catch (Exception e)
					{
						throw new PerfileXMLException( null, "Cannot create output directory: " + e.Message + "\"" );
					}
				}

				try
				{
					// The file is written as ASCII and replaces any existing file of that name.
					PER_StreamWriter = new StreamWriter(Path.Combine(settings.outputPath, settings.outputPerFilename), false, Encoding.ASCII);
				}
				catch (Exception e)
				{
					throw new PerfileXMLException( null, "Cannot create output file '" + Path.Combine(settings.outputPath, settings.outputPerFilename) + "' for writing: " + e.Message + "\"" );
				}

				PER_StreamWriter.Write("autoindent.on center tree\n");
			}

			if (settings.createPandPHs)
			{
				// check output directory
				if (!Directory.Exists(settings.outputPath))
				{
					try
					{
						Directory.CreateDirectory(settings.outputPath);
					}
					catch (Exception e)
					{
						throw new PerfileXMLException( null, "Cannot create output directory: " + e.Message + "\"" );
					}
				}

				try
				{
					P_StreamWriter = new StreamWriter(Path.Combine(settings.outputPath, settings.outputPFilename), false, Encoding.ASCII);
				}
				catch (Exception e)
				{
					throw new PerfileXMLException( null, "Cannot create output file '" + Path.Combine(settings.outputPath, settings.outputPFilename) + "' for writing: " + e.Message + "\"" );
				}

				// The .p file begins with the header, a blank line and the same autoindent command
				// as the .per file.
				if (settings.createPandPHs)
				{
					P_StreamWriter.Write(mPHeader);
					P_StreamWriter.Write("\n\n");
					P_StreamWriter.Write("autoindent.on center tree\n");
				}
			}

			if (settings.createPandPHs)
			{
				// The .m file is written into outputPath next to the .p file.
				M_StreamWriter = new StreamWriter(Path.Combine(settings.outputPath, m_filename), false, Encoding.ASCII);

				// check output directory
				if (!Directory.Exists(Path.Combine(settings.outputPath, settings.outputPhDirectory)))
				{
					Directory.CreateDirectory(Path.Combine(settings.outputPath, settings.outputPhDirectory));
				}
				else
				{
					string[] fileList = System.IO.Directory.GetFiles(Path.Combine(settings.outputPath, settings.outputPhDirectory), "*.ph");
					for ( int i = 0; i < fileList.Length; i++ )
					{
						System.IO.File.Delete( fileList[i] );
					}
				}
			}

			// check if user wants to create specific menu file for us
			if (settings.createPER)
			{
				// create the specific menu file
				MEN_StreamWriter = new StreamWriter(Path.Combine(settings.outputPath, per_filename), false, Encoding.ASCII);
			}


			int mDeep = 0;

			string d = new string(' ', mDeep);
			string t = new string(' ', 4);

			// The .m file wraps everything in add, menu ( and a popup named after mName. MEN gets
			// the same wrapper without the header and the include line. The two closing lines at
			// the end of this method match these openings.
			if (M_StreamWriter != null)
			{
				M_StreamWriter.Write(mMHeader);
				M_StreamWriter.Write("\n\n");
				M_StreamWriter.Write("add\n");
				M_StreamWriter.Write("menu\n");
				M_StreamWriter.Write("(\n");
				M_StreamWriter.Write(t + "%include ${TOPDIR}/arm/menarm_global.mh\n");
				M_StreamWriter.Write(t + "popup \"" + mName + "\"\n" + t + "(\n");
			}

			if (MEN_StreamWriter != null)
			{
				MEN_StreamWriter.Write( "add\n" );
				MEN_StreamWriter.Write( "menu\n" );
				MEN_StreamWriter.Write( "(\n" );
				MEN_StreamWriter.Write( t + "popup \"" + mName + "\"\n" + t + "(\n" );
			}
			// Menu items start at eight spaces, inside the menu and popup parentheses opened
			// above.
			int mTreeDepth = 8;
			t = new string(' ', 8);

			// skip_sub records that a top-level sif block (P/PER) and its if block (M/MEN) are
			// open. has_to_skip_subs records that the block was opened for the current subsystem.
			// last_empty_tree_name holds the sifCondition of the previous subsystem.
			bool skip_sub = false;
			bool has_to_skip_subs;
			string last_empty_tree_name = "";
			System.Collections.Generic.List<SubSystem> to_remove = new System.Collections.Generic.List<SubSystem>();
			SubSystem previous_sub = null;

			int subcounter = 0;

			// The greedy match runs up to and including the last letter or underscore: "UART2"
			// gives "UART", "CAN0_1" gives "CAN0_", and a name with neither character gives "".
			Regex regex_has_characters_before = new Regex("^.*[A-Za-z_]", RegexOptions.CultureInvariant);

			// if naming conflict, move subs of the previous one into the current one
			foreach (SubSystem subToCheck in mSubSystems)
			{
				if ((previous_sub != null) && (regex_has_characters_before.Match(subToCheck.Name).Value == regex_has_characters_before.Match(previous_sub.Name).Value))
				{
					subToCheck.Name = regex_has_characters_before.Match(subToCheck.Name).Value;
					to_remove.Add(previous_sub);

					object[] merged = new object[subToCheck.Items.Length + previous_sub.Items.Length];
					for (int i = 0; i < merged.Length; i++)
					{
						if (i < subToCheck.Items.Length)
							merged[i] = subToCheck.Items[i];
						else
							merged[i] = previous_sub.Items[i - subToCheck.Items.Length];
					}

					Array.Sort(merged, new SubTreeAlphabetically());
					subToCheck.Items = merged;
				}
				previous_sub = subToCheck;
			}

			// Removal waits until the loop above has finished, because the list cannot change
			// while foreach walks it.
			foreach (SubSystem removed in to_remove)
			{
				mSubSystems.Remove(removed);
			}

			foreach (SubSystem subToCheck in mSubSystems)
			{
				// saving last name in case if this is empty tree
				string last_name = last_empty_tree_name;
				last_empty_tree_name = subToCheck.sifCondition;

				// A subsystem without a name produces no output lines, only a warning that names
				// its first container when it has one.
				if (string.IsNullOrEmpty(subToCheck.Name))
				{
					if ((subToCheck.Items != null) && (subToCheck.Items.Length != 0))
					{
						if (subToCheck.Items[0].GetType() == typeof(SubSystemContainer))
							SendMessage("Warning: Empty name for module (sub name: " + ((SubSystemContainer)subToCheck.Items[0]).ShortName + "). Skipped.", messageQueue, messageQueueMutex);
					}
					else
						SendMessage("Warning: Empty name for module. Skipped.", messageQueue, messageQueueMutex);
					continue;
				}

				has_to_skip_subs = false;
				// When the condition changes, any open top-level block is closed first. A new
				// block opens only when sifElements is nonzero and below inputsSize, meaning not
				// every input holds this subsystem. For example, with inputsSize 3, sifElements 2
				// opens "sif cond" and sifElements 3 does not. An unmerged subsystem, with
				// sifElements 0, never opens one.
				if (last_empty_tree_name != last_name)
				{
					if (skip_sub)
					{
						mDeep -= 4;
						d = new string(' ', mDeep);
						string endif_line = d + "endif" + "\n";
						if (P_StreamWriter != null)
							P_StreamWriter.Write(endif_line);

						if (PER_StreamWriter != null)
							PER_StreamWriter.Write(endif_line);

						mTreeDepth -= 4;
						t = new string(' ', mTreeDepth);
						string close_line = t + ")" + "\n";
						if (M_StreamWriter != null)
							M_StreamWriter.Write(close_line);

						if (MEN_StreamWriter != null)
							MEN_StreamWriter.Write(close_line);

						skip_sub = false;
					}

					if ((subToCheck.sifElements != 0) && (subToCheck.sifElements < settings.inputsSize))
					{
						string sif_line = "\nsif " + last_empty_tree_name + "\n";
						if (P_StreamWriter != null)
							P_StreamWriter.Write(sif_line);

						if (PER_StreamWriter != null)
							PER_StreamWriter.Write(sif_line);

						mDeep += 4;
						d = new string(' ', mDeep);

						string if_line = t + "if (" + last_empty_tree_name + ")\n" + t + "(\n";
						if (M_StreamWriter != null)
							M_StreamWriter.Write(if_line);

						if (MEN_StreamWriter != null)
							MEN_StreamWriter.Write(if_line);

						mTreeDepth += 4;
						t = new string(' ', mTreeDepth);
						skip_sub = true;
						has_to_skip_subs = true;
					}
				}

				if (subToCheck.Name != "")
				{
					// reset name for each sub
					subToCheck.Name = subToCheck.Name.ToUpper();

					bool abbreviated = false;
					for (int i = 0; i < abbrev.Length; i += 2)
					{
						if (subToCheck.Name.Equals(abbrev[i]))
						{
							// The match covers the whole name, so the replacement yields the label
							// itself: "UART" becomes "UART (Universal Asynchronous
							// Receiver/Transmitter)".
							Regex r = new Regex(abbrev[i]);
							subToCheck.Name = r.Replace(subToCheck.Name, abbrev[i + 1]);
							abbreviated = true;
							break;
						}
					}

					// Without an abbrev label, the first item's LongName is appended unless it
					// already equals the name, so "FOO" with long name "Foo Unit" becomes "FOO
					// (Foo Unit)". The first item is cast to SubSystemContainer here, so that is
					// what the code expects to find there.
					if (!abbreviated && (subToCheck.Name != ((SubSystemContainer)subToCheck.Items[0]).LongName))
					{
						subToCheck.Name = subToCheck.Name + " (" + ((SubSystemContainer)subToCheck.Items[0]).LongName + ")";
					}


					// The result picks tree.open over tree when openNestedTrees is set.
					bool hasToOpenTree = CanOpenTree_CompileAndWriteSubSystem(subToCheck.Name, subToCheck);

					if (P_StreamWriter != null)
					{
						// The blank line is left out right after a block opened for this
						// subsystem, so the sif line and the tree line stay together.
						if (!has_to_skip_subs || !skip_sub)
							P_StreamWriter.Write("\n");
						if (hasToOpenTree && settings.openNestedTrees)
							P_StreamWriter.Write(d + "tree.open \"" + subToCheck.Name + "\"\n");
						else
							P_StreamWriter.Write(d + "tree \"" + subToCheck.Name + "\"\n");
						// subcounter counts trees open in P. For a top-level subsystem it is
						// therefore 1 inside CompileAndWriteSubSystem when P is written, and 0
						// when it is not.
						subcounter++;
					}

					if (PER_StreamWriter != null)
					{
						if (!has_to_skip_subs || !skip_sub)
							PER_StreamWriter.Write("\n");
						if (hasToOpenTree && settings.openNestedTrees)
							PER_StreamWriter.Write(d + "tree.open \"" + subToCheck.Name + "\"\n");
						else
							PER_StreamWriter.Write(d + "tree \"" + subToCheck.Name + "\"\n");
					}
				}

				System.Collections.Generic.List<string> mMenLines = new System.Collections.Generic.List<string>();

				// treePath decides the menuitem target. A trailing comma makes each item's path
				// the tree name plus the item's short name; without the comma the item points at
				// the tree itself. A top-level subsystem with at most one item, outside an open
				// block, takes the no-comma form when P is written (subcounter 1) and the comma
				// form otherwise.
				if (!skip_sub && ((subToCheck.Items.Length <= 1) || (subToCheck.Name == "")))
				{
					if ((subToCheck.Name != "") && (subcounter != 1))
						CompileAndWriteSubSystem(subToCheck.Name, PER_StreamWriter, P_StreamWriter, subToCheck.Name + ",", 2, subcounter, subToCheck, settings, messageQueue, messageQueueMutex, mDeep + 4, mTreeDepth, subToCheck.sifCondition, ref mMenLines);
					else
						CompileAndWriteSubSystem(subToCheck.Name, PER_StreamWriter, P_StreamWriter, subToCheck.Name, 2, subcounter, subToCheck, settings, messageQueue, messageQueueMutex, mDeep + 4, mTreeDepth, subToCheck.sifCondition, ref mMenLines);
				}
				else
					CompileAndWriteSubSystem(subToCheck.Name, PER_StreamWriter, P_StreamWriter, subToCheck.Name + ",", 3, subcounter, subToCheck, settings, messageQueue, messageQueueMutex, mDeep + 4, mTreeDepth, subToCheck.sifCondition, ref mMenLines);

				// In the simple menu each top-level subsystem gets one menuitem opening its tree
				// by name, and the lines collected in mMenLines are not written.
				if( settings.simpleMenu )
				{
					if (MEN_StreamWriter != null)
					{
						MEN_StreamWriter.Write(t + "menuitem \"" + subToCheck.Name + "\" \"per , \"\"" + subToCheck.Name + "\"\"\"\n");
					}

					if (M_StreamWriter != null)
					{
						M_StreamWriter.Write(t + "menuitem \"" + subToCheck.Name + "\" \"per , \"\"" + subToCheck.Name + "\"\"\"\n");
					}
				}
				else if (mMenLines.Count > 0)
				{
					string m_deep = "";

					// "UART (Universal Asynchronous Receiver/Transmitter)" gives ShortName "UART"
					// and LongName "Universal Asynchronous Receiver/Transmitter". A name without a
					// closing parenthesis at its end gives an empty LongName.
					Match match_name = new Regex(@"(?<ShortName>^[^(]*[A-Za-z0-9_])((?:[ (]+)?(?<LongName>.*)?(?:\))$)?", RegexOptions.CultureInvariant).Match(subToCheck.Name);
					string lbl = "" + match_name.Groups["LongName"];

					// A label over 50 characters is cut at the last space at or before index 47
					// and ends with "..". If that space is at 44, characters 0 to 43 are kept. If
					// no space is found above index 1, the cut falls at 47.
					if (lbl.Length > 50)
					{
						int maxOffset = 47;
						while (lbl[maxOffset] != ' ')
						{
							maxOffset--;
							if (maxOffset <= 1)
								break;
						}

						maxOffset = (maxOffset == 1) ? 47 : maxOffset;

						int len = lbl.Length - maxOffset;
						lbl = lbl.Remove(maxOffset, len) + "..";
					}

					// With a long name the label becomes ShortName;LongName; otherwise it is the
					// short name alone.
					if (lbl.Length > 0 && match_name.Groups["ShortName"] != match_name.Groups["LongName"])
					{
						lbl = match_name.Groups["ShortName"] + ";" + lbl;
					}
					else
						lbl = "" + match_name.Groups["ShortName"];

					// Several collected lines are wrapped in a popup named by the label, and each
					// of them is indented four more spaces. A single line is written directly,
					// with no popup.
					if (mMenLines.Count > 1)
					{
						m_deep = "    ";
						if (MEN_StreamWriter != null)
						{
							MEN_StreamWriter.Write(t + "popup \"" + lbl + "\"\n" + t + "(\n");
						}
						if (M_StreamWriter != null)
						{
							M_StreamWriter.Write(t + "popup \"" + lbl + "\"\n" + t + "(\n");
						}
						mTreeDepth = mTreeDepth + 4;
						t = new string(' ', mTreeDepth);
					}
					foreach (string mMenLine in mMenLines)
					{
						if (MEN_StreamWriter != null)
						{
							MEN_StreamWriter.Write(m_deep + mMenLine);
						}
						if (M_StreamWriter != null)
						{
							M_StreamWriter.Write(m_deep + mMenLine);
						}
					}
					if (mMenLines.Count > 1)
					{
						mTreeDepth = mTreeDepth - 4;
						t = new string(' ', mTreeDepth);
						if (MEN_StreamWriter != null)
						{
							MEN_StreamWriter.Write(t + ")\n");
						}
						if (M_StreamWriter != null)
						{
							M_StreamWriter.Write(t + ")\n");
						}
					}
				}

				if (subToCheck.Name != "")
				{
					if (P_StreamWriter != null)
					{
						// Decrementing subcounter undoes the increment made when this tree was
						// opened.
						P_StreamWriter.Write(d + "tree.end\n");
						subcounter--;
					}

					if (PER_StreamWriter != null)
						PER_StreamWriter.Write(d + "tree.end\n");
				}
			}

			// Closes the block left open by the last subsystem; here the indentation is computed
			// from mDeep - 4 without changing mDeep.
			if (skip_sub)
			{
				d = new string(' ', mDeep - 4);
				string endif_line = d + "endif" + "\n";
				if (P_StreamWriter != null)
					P_StreamWriter.Write(endif_line);

				if (PER_StreamWriter != null)
					PER_StreamWriter.Write(endif_line);

				mTreeDepth -= 4;
				t = new string(' ', mTreeDepth);
				string close_line = t + ")" + "\n";
				if (M_StreamWriter != null)
					M_StreamWriter.Write(close_line);

				if (MEN_StreamWriter != null)
					MEN_StreamWriter.Write(close_line);
			}

			if (P_StreamWriter != null)
			{
				P_StreamWriter.Write("\nautoindent.off");
				P_StreamWriter.Write("\nnewline");
				P_StreamWriter.Close();
			}

			if (PER_StreamWriter != null)
			{
				PER_StreamWriter.Write("\nautoindent.off");
				PER_StreamWriter.Write("\nnewline");
				PER_StreamWriter.Close();
			}

			// Once every block is closed, mTreeDepth is back to 8, so t is empty and the two lines
			// close the popup and the menu opened at the start.
			t = new string(' ', mTreeDepth - 8);
			if (MEN_StreamWriter != null)
			{
				MEN_StreamWriter.Write(t + "    )\n");
				MEN_StreamWriter.Write(t + ")\n");
				MEN_StreamWriter.Close();
			}

			if (M_StreamWriter != null)
			{
				M_StreamWriter.Write(t + "    )\n");
				M_StreamWriter.Write(t + ")\n");
				M_StreamWriter.Flush();
				M_StreamWriter.Close();

				// Alignment runs after Close, so the finished .m file is on disk; the MEN file is
				// not post-processed.
				MenuFileFormatter.AlignMenuItems( Path.Combine( settings.outputPath, m_filename ) );
			}
		}


		/**
		 * Writes single subsystem to output
		 */
		public bool CompileAndWriteSubSystem(string previousTreeName, StreamWriter PER, StreamWriter P, string treePath, int menDepth, int treeDepth, SubSystem sub, PerfileXMLCompilationSettings settings, List<string> messageQueue, Mutex messageQueueMutex, int deep, int mDeep, string parent_sif_cond, ref System.Collections.Generic.List<string> mMenLines)
		{
			// Writes one subsystem's containers into P and PER, appends its menu lines to
			// mMenLines, then recurses into nested subsystems and always returns true. deep is the
			// P/PER indentation, mDeep the menu indentation, and treePath the path used in
			// menuitem commands. Conditions are always compared in normalized form (split, sorted,
			// deduplicated), so equal sets of terms compare equal as strings.
			string sif_cond;
			string t = new string(' ', deep);
			string last_parent_sif_cond;
			string texty;
			string long_name = null;
			SubSystemContainer item_tag;

			string d = new string(' ', mDeep);
			List<SubSystem> nested_subsystems = new List<SubSystem>();

			string item_short_name;
			List<KeyValuePair<List<SubSystemContainer>, string>> container_groups = new List<KeyValuePair<List<SubSystemContainer>, string>>();
			List<string> short_names = new List<string>();
			Dictionary<string, string> sif_cond_for_group = new Dictionary<string, string>();
			string sif_cond_for_group_;
			string conditional;

			// The parent's condition is the baseline: anything whose condition equals it needs no
			// sif or if block of its own.
			last_parent_sif_cond = sortAndRemoveDuplicatesFromSifCondition(sub.sifCondition);
			for (int i = 0; i < sub.Items.Length; i++)
			{
				if (sub.Items[i].GetType() == typeof(SubSystem))
				{
					nested_subsystems.Add((SubSystem)sub.Items[i]);
				}
				else if (sub.Items[i].GetType() == typeof(SubSystemContainer))
				{
					item_tag = (SubSystemContainer)sub.Items[i];
					// corresponding_module is read below for grouping and output, so this lookup
					// has to come first.
					item_tag.FindCorrespondingIPCore(mComponents);
					// short_names keeps each distinct ShortName in first-seen order.
					// sif_cond_for_group ORs together the conditions of all containers with that
					// name: two "UART" containers under cpuis A and cpuis B map to both terms,
					// sorted and joined with "||".
					if (!short_names.Contains(item_tag.ShortName))
					{
						item_short_name = item_tag.ShortName;
						short_names.Add(item_short_name);
						// long_name ends up as the long name of the last newly seen short name; it
						// is used only when there is a single short name.
						long_name = item_tag.LongName;
						sif_cond = item_tag.sifCondition;
						sif_cond = sortAndRemoveDuplicatesFromSifCondition(sif_cond);
						sif_cond_for_group.Add(item_short_name, sif_cond);
					}
					else
					{
						item_short_name = item_tag.ShortName;
						sif_cond_for_group_ = null;
						sif_cond_for_group.TryGetValue(item_short_name, out sif_cond_for_group_);
						sif_cond_for_group_ += "||" + (item_tag.sifCondition);
						sif_cond_for_group_ = sortAndRemoveDuplicatesFromSifCondition(sif_cond_for_group_);
						sif_cond_for_group.Remove(item_short_name);
						sif_cond_for_group.Add(item_short_name, sif_cond_for_group_);
					}

					// Containers join a group when both the ShortName and the module contents
					// match the group's first member. Two UART containers with equal modules
					// therefore share one group, with several base lines and one include, while
					// differing contents under the same name form separate groups.
					bool grouped = false;
					for (int g = 0; g < container_groups.Count; g++)
					{
						List<SubSystemContainer> group_members = container_groups[g].Key;
						if ((item_tag.ShortName == group_members[0].ShortName) && (item_tag.corresponding_module.CompareContents(group_members[0].corresponding_module)))
						{
							group_members.Add(item_tag);
							sif_cond = sortAndRemoveDuplicatesFromSifCondition(container_groups[g].Value + "||" + (item_tag.sifCondition));
							container_groups[g] = new KeyValuePair<List<SubSystemContainer>, string>(group_members, sif_cond);
							grouped = true;
							break;
						}
					}

					if (!grouped)
					{
						List<SubSystemContainer> tmp_list = new List<SubSystemContainer>();
						tmp_list.Add(item_tag);
						sif_cond = sortAndRemoveDuplicatesFromSifCondition(item_tag.sifCondition);
						container_groups.Add(new KeyValuePair<List<SubSystemContainer>, string>(tmp_list, sif_cond));
					}
				}
				else
					throw new Exception("Object of unrecognizable type in sub->Items.");
			}

			// sort grouped subs by their conditions
			for (int i = 0; i < container_groups.Count; i++)
			{
				List<SubSystemContainer> grouped_subsystem_modules = container_groups[i].Key;
				for (int j = 0; j < grouped_subsystem_modules.Count - 1; j++)
				{
					bool no_swap = true;
					for (int k = 0; k < grouped_subsystem_modules.Count - j - 1; k++)
					{
						if (grouped_subsystem_modules[k].sifCondition.CompareTo(grouped_subsystem_modules[k + 1].sifCondition) > 0)
						{
							item_tag = grouped_subsystem_modules[k];
							grouped_subsystem_modules[k] = grouped_subsystem_modules[k + 1];
							grouped_subsystem_modules[k + 1] = item_tag;
							no_swap = false;
						}
					}
					if (no_swap)
						break;
				}
			}


			if (!settings.simpleMenu)
			{
				bool skip_sub = false;
				// Consecutive short names with the same condition share one if block. A block
				// closes when the condition changes, and none opens for a condition equal to the
				// parent's.
				for (int i = 0; i < short_names.Count; i++)
				{
					string short_name = short_names[i];
					bool open_if;
					if (i != 0)
					{
						string previous = short_names[i - 1];
						if ((sif_cond_for_group[previous] != last_parent_sif_cond) && (sif_cond_for_group[short_name] != sif_cond_for_group[previous]))
						{
							mDeep -= 4;
							d = new string(' ', mDeep);
							texty = d + ")" + "\n";
							mMenLines.Add(texty);

							skip_sub = false;
						}
						open_if = (sif_cond_for_group[short_name] != sif_cond_for_group[previous]) && (sif_cond_for_group[short_name] != last_parent_sif_cond);
					}
					else
						open_if = sif_cond_for_group[short_name] != last_parent_sif_cond;

					if (open_if)
					{
						texty = d + "if (" + sif_cond_for_group[short_name] + ")" + "\n";
						string open_line = d + "(" + "\n";
						mMenLines.Add(texty);
						mMenLines.Add(open_line);

						mDeep = mDeep + 4;
						d = new string(' ', mDeep);
						skip_sub = true;
					}

					string lbl;
					// The long name is added to the menu label only when the subsystem has a
					// single short name; it is truncated like the top-level label.
					if ((short_names.Count <= 1) && (long_name != short_names[0]))
					{
						if (long_name.Length > 50)
						{
							int maxOffset = 47;
							while (long_name[maxOffset] != ' ')
							{
								maxOffset--;
								if (maxOffset <= 1)
									break;
							}

							maxOffset = (maxOffset == 1) ? 47 : maxOffset;

							int len = long_name.Length - maxOffset;
							lbl = ";" + long_name.Remove(maxOffset, len) + "..";
						}
						else
							lbl = ";" + long_name;
					}
					else
					{
						lbl = "";
					}

					string menu_prefix = "";
					if (settings.addSecureToMen)
					{
						menu_prefix = " /Secure";
					}

					// With treePath "UART," the item "UART1" points at "UART,UART1"; with treePath
					// "UART" it points at "UART" itself. The doubled quotes keep the tree path
					// quoted inside the quoted command.
					if( treePath.Length > 0 && treePath[treePath.Length-1] == ',' )
						texty = d + "menuitem \"" + short_name + lbl + "\" \"per , \"\"" + treePath + short_name + "\"\"" + menu_prefix + "\"\n";
					else
						texty = d + "menuitem \"" + short_name + lbl + "\" \"per , \"\"" + treePath + "\"\"" + menu_prefix + "\"\n";
					mMenLines.Add(texty);
				}
				if (skip_sub)
				{
					mDeep -= 4;
					d = new string(' ', mDeep);
					texty = d + ")" + "\n";
					mMenLines.Add(texty);
				}
			}

			// show_sif_cond stays true only when the groups' condition terms can each be taken,
			// one at a time, from the parent's terms. Parent "cpuis A||cpuis B" with groups A and
			// B keeps it true, so no per-group tree is written. Two groups both under A leave the
			// second without a term, so each group gets its own tree.
			bool show_sif_cond = true;
			List<string> parent_conditions;

			parent_conditions = explodeSifCondition(last_parent_sif_cond);
			foreach (KeyValuePair<List<SubSystemContainer>, string> group in container_groups)
			{
				foreach (string condition in explodeSifCondition(group.Value))
				{
					if (!parent_conditions.Contains(condition))
					{
						show_sif_cond = false;
						break;
					}
					parent_conditions.Remove(condition);
				}
				if (!show_sif_cond)
					break;
			}

			Regex regex_has_characters_before = new Regex("^.*[A-Za-z_]", RegexOptions.CultureInvariant);

			// Rebuilt with one entry per group, in group order, so it runs parallel to
			// container_groups and to the file names below.
			short_names = new List<string>();
			for (int i = 0; i < container_groups.Count; i++)
			{
				KeyValuePair<List<SubSystemContainer>, string> currentIPCoreGroup = container_groups[i];
				item_tag = currentIPCoreGroup.Key[0];

				if (item_tag.ShortName != null)
					short_names.Add((item_tag.ShortName));
				else if (item_tag.LongName != null)
					short_names.Add((item_tag.LongName));
				else
					short_names.Add("unknown");
			}




			List<string> file_names_per_subsystem_module = getFileNames(container_groups);
			bool in_repeat = false;


			for (int i = 0; i < container_groups.Count; i++)
			{
				KeyValuePair<List<SubSystemContainer>, string> currentSubSysGroup = container_groups[i];
				item_tag = currentSubSysGroup.Key[0];

				bool open_sif;
				// This uses the same open and close rules as the menu blocks above, now writing
				// sif and endif to P and PER.
				if (i != 0)
				{
					KeyValuePair<List<SubSystemContainer>, string> previous_group = container_groups[i - 1];
					if (previous_group.Value != last_parent_sif_cond)
					{
						if (currentSubSysGroup.Value != previous_group.Value)
						{
							deep -= 4;
							t = new string(' ', deep);
							string endif_line = t + "endif" + "\n";
							if (P != null)
								P.Write(endif_line);

							if (PER != null)
								PER.Write(endif_line);
						}
					}
					open_sif = (currentSubSysGroup.Value != previous_group.Value) && (currentSubSysGroup.Value != last_parent_sif_cond);
				}
				else
					open_sif = currentSubSysGroup.Value != last_parent_sif_cond;

				if (open_sif)
				{
					texty = t + "sif " + currentSubSysGroup.Value + "\n";
					if (P != null)
						P.Write(texty);

					if (PER != null)
						PER.Write(texty);

					deep = deep + 4;
					t = new string(' ', deep);
				}

				// Collects the run of groups starting here that share the name prefix, .ph file
				// name, member count and per-member conditions, up to 16 groups. Each group's
				// numeric suffix and member bases feed one repeat command.
				if ((settings.useRepeatCommands))
				{
					int cnt = 0;
					List<string> numbers = new List<string>();
					List<List<string>> bases_in_groups = new List<List<string>>();
					string common_module_name = regex_has_characters_before.Match(short_names[i]).Value;

					for (int j = i; j < container_groups.Count; j++)
					{
						if( ! ( (regex_has_characters_before.Match(short_names[j]).Value == common_module_name) && (file_names_per_subsystem_module[j] == file_names_per_subsystem_module[i]) ) )
							break;

						if (container_groups[j].Key.Count != container_groups[i].Key.Count)
							break;

						bool same_conditions = true;
						for (int member = 0; member < container_groups[i].Key.Count; member++)
						{
							if( sortAndRemoveDuplicatesFromSifCondition(container_groups[i].Key[member].sifCondition) != sortAndRemoveDuplicatesFromSifCondition(container_groups[j].Key[member].sifCondition) )
							{
								same_conditions = false;
								break;
							}
						}
						if (!same_conditions)
							break;

						// cnt stops at 16, so a longer run is split into several repeat blocks.
						if (cnt < 16)
							cnt++;
						else
							break;

						numbers.Add(short_names[j].Substring(common_module_name.Length));
						List<string> bases = new List<string>();
						for (int k = 0; k < container_groups[j].Key.Count; k++)
							bases.Add((container_groups[j].Key[k].@base));
						bases_in_groups.Add(bases);
					}

					texty = "";
					for (int j = 0; j < cnt; j++)
					{
						// An empty suffix is replaced by the group's position in the run, so
						// prefixes without numbers still get distinct list entries.
						if (string.IsNullOrEmpty(numbers[j]))
							numbers[j] = "" + j;
						texty += numbers[j] + ". ";
					}
					texty = texty.Trim();


					// One list per member position, across the groups of the run: member 0 of
					// every group goes in the first list, member 1 in the second, and so on.
					List<string> parameters_2 = new List<string>();
					for (int k = 0; k < bases_in_groups[0].Count; k++)
					{
						string param_2 = "";
						for (int j = 0; j < bases_in_groups.Count; j++)
						{
							param_2 += settings.memoryClassString + bases_in_groups[j][k] + " ";
						}
						parameters_2.Add(param_2.Trim());
					}

					// UART1 and UART2 with bases B1 and B2 and memory class string M give "repeat
					// 2. (list 1. 2.) (list MB1 MB2)". The index then skips the rest of the run,
					// so the lines below use the run's last group, which shares the first group's
					// prefix, file name and member conditions.
					if (cnt >= 2)
					{
						in_repeat = true;
						i += cnt - 1;
						texty = t + "repeat " + cnt + ". " + "(list " + texty + ")";
						for (int j = 0; j < parameters_2.Count; j++)
						{
							texty += " (list " + parameters_2[j] + ")";
						}
						texty += "\n";
						if (P != null)
							P.Write(texty);

						if (PER != null)
							PER.Write(texty);

						deep += 4;
						t = new string(' ', deep);
					}
				}


				// The tree name in a repeat is the prefix plus $1, which takes the number from the
				// first list.
				if (!show_sif_cond)
				{
					if (in_repeat)
						texty = t + "tree " + "\"" + regex_has_characters_before.Match(short_names[i]).Value + "$1" + "\"" + "\n";
					else
						texty = t + "tree " + "\"" + short_names[i] + "\"" + "\n";

					if (P != null)
						P.Write(texty);

					if (PER != null)
						PER.Write(texty);

					deep += 4;
					t = new string(' ', deep);
				}

				bool has_member_sif = false;
				// In a repeat, member j's base is $(j+2), the list built for its position. Outside
				// a repeat it is the memory class string plus the base. A member whose condition
				// differs from the group's gets its own sif or elif line and four more spaces, and
				// one endif closes them after the loop.
				for (int j = 0; j < container_groups[i].Key.Count; j++)
				{
					SubSystemContainer base_tag = container_groups[i].Key[j];

					conditional = sortAndRemoveDuplicatesFromSifCondition(base_tag.sifCondition);
					texty = "";
					string command;
					if (in_repeat)
						command = t + "base $" + (j + 2) + "\n";
					else
						command = t + "base " + settings.memoryClassString + base_tag.@base + "\n";
					if (conditional != container_groups[i].Value)
					{
						if (j == 0)
							texty = t + "sif " + conditional + "\n";
						else
							texty = t + "elif " + conditional + "\n";
						command = "    " + command;
						has_member_sif = true;
					}

					if (P != null)
						P.Write(texty + command);

					if (PER != null)
						PER.Write(texty + command);
				}

				if (has_member_sif)
				{
					texty = t + "endif" + "\n";
					if (P != null)
						P.Write(texty);

					if (PER != null)
						PER.Write(texty);
				}

				texty = "Creating output perfile for module '" + short_names[i] + "'...";
				if (messageQueue != null && messageQueueMutex != null)
				{
					messageQueueMutex.WaitOne();
					messageQueue.Add(texty);
					messageQueueMutex.ReleaseMutex();
				}


				// P gets an include of the group's .ph file under outputPhDirectory; PER, not P,
				// is the writer passed to CompileAndWrite below.
				texty = t + "%include " + settings.outputPhDirectory + "/" + file_names_per_subsystem_module[i] + "\n";
				if (P != null)
					P.Write(texty);


				// Hands the group's module to the container's CompileAndWrite, together with the
				// current indentation, the .ph file name and the group's condition.
				item_tag.CompileAndWrite(container_groups[i].Key[0].corresponding_module, settings, PER, mSvnHeader, sub, deep, file_names_per_subsystem_module[i], container_groups[i].Value);

				if (!show_sif_cond)
				{
					deep = deep - 4;
					t = new string(' ', deep);

					texty = t + "tree.end" + "\n";
					if (P != null)
						P.Write(texty);


					if (PER != null)
						PER.Write(texty);
				}
				// A repeat block never spans more than one pass of this loop: it is closed right
				// after the group that opened it.
				if (in_repeat)
				{
					deep = deep - 4;
					t = new string(' ', deep);
					texty = t + "repeat.end" + "\n";
					if (P != null)
						P.Write(texty);

					if (PER != null)
						PER.Write(texty);
					in_repeat = false;
				}
			}

			// Closes the sif opened for the last group when its condition differs from the
			// parent's.
			if ((container_groups.Count > 0) && (container_groups[container_groups.Count - 1].Value != last_parent_sif_cond))
			{
				deep = deep - 4;
				t = new string(' ', deep);
				texty = t + "endif" + "\n";
				if (P != null)
					P.Write(texty);


				if (PER != null)
					PER.Write(texty);
			}

			// Nested subsystems are written after all containers. Each gets a tree or tree.open
			// line and, when its tree can open and the menu is not simple, a popup. The recursion
			// extends treePath with the nested name and a comma, and a tree.end and the closing
			// parenthesis follow.
			foreach (SubSystem item in nested_subsystems)
			{
				bool hasToOpenTree = CanOpenTree_CompileAndWriteSubSystem(item.Name, item);


				if (P != null)
				{
					// The name is upper-cased only when P is written, and this happens before the
					// PER line and the recursion use it.
					item.Name = item.Name.ToUpper();
					if (hasToOpenTree && settings.openNestedTrees)
						P.Write(t + "tree.open \"" + item.Name + "\"" + "\n");
					else
						P.Write(t + "tree \"" + item.Name + "\"" + "\n");
				}

				if (PER != null)
				{
					if (hasToOpenTree && settings.openNestedTrees)
						PER.Write(t + "tree.open \"" + item.Name + "\"" + "\n");
					else
						PER.Write(t + "tree \"" + item.Name + "\"" + "\n");
				}

				deep += 4;
				t = new string(' ', deep);

				if ((!settings.simpleMenu) && hasToOpenTree)
				{
					mMenLines.Add(d + "popup \"" + item.Name + "\"\n");
					mMenLines.Add(d + "(" + "\n");
				}

				mDeep = mDeep + 4;
				d = new string(' ', mDeep);

				int i;
				// menDepth grows by one only for a tree that opens.
				if (!hasToOpenTree)
					i = 0;
				else
					i = 1;

				bool have_to_close_subsubtree = CompileAndWriteSubSystem(item.Name, PER, P, treePath + item.Name + ",", (i + menDepth), treeDepth, item, settings, messageQueue, messageQueueMutex, deep, mDeep, item.sifCondition, ref mMenLines);


				deep -= 4;
				t = new string(' ', deep);
				if (P != null)
				{
					if (have_to_close_subsubtree)
						P.Write("\n");
					P.Write("tree.end" + "\n");
				}

				if (PER != null)
					PER.Write("tree.end" + "\n");

				mDeep = mDeep - 4;
				d = new string(' ', mDeep);
				if ((!settings.simpleMenu) && hasToOpenTree)
				{
					mMenLines.Add(d + ")" + "\n");
				}
			}

			return true;
		}


		/**
		 * Checks and returns result based on number of suspected specific menu file options available at this level
		 */
		public bool CanOpenTree_CompileAndWriteSubSystem(string previousTreeName, SubSystem sub)
		{
			// Returns false only when the subsystem has at most one item and a container's name
			// equals previousTreeName. A subsystem "WDOG" holding a single container "WDOG" gives
			// false; any subsystem with two or more items gives true.
			int options = sub.Items.Length > 1 ? 1 : 0;
			foreach (object item in sub.Items)
			{
				if (item.GetType() == typeof(SubSystemContainer))
				{
					SubSystemContainer item_tag = (SubSystemContainer)item;
					string name = "unknown";
					if (item_tag.ShortName != null)
						name = item_tag.ShortName;
					else if (item_tag.LongName != null)
						name = item_tag.LongName;
					if (string.Equals(previousTreeName, name))
					{
						if (options == 0)
							return false;
					}
				}
			}
			return true;
		}


		/// <summary>
		/// Expects a non-null string. "b||a||b" becomes "a||b", and "" or "||" becomes "".
		/// Duplicates are always dropped, since sorting puts equal terms next to each other.
		/// </summary>
		public static string sortAndRemoveDuplicatesFromSifCondition(string condition)
		{
			List<string> parsed = explodeSifCondition(condition);

			List<string> new_parsed = new List<string>();

			string last = "";
			foreach (string cond in parsed)
			{
				if (cond != last)
				{
					new_parsed.Add(cond);
					last = cond;
				}
			}

			string result = "";

			for (int i = 0; i < new_parsed.Count; i++)
			{
				result += new_parsed[i];
				if (i != new_parsed.Count - 1)
				{
					result += "||";
				}
			}

			return result;
		}

		public static List<string> explodeSifCondition(string condition)
		{
			List<string> parsed = new List<string>();
			// Empty terms are dropped, so a leading "||" added by AddCondition to an empty
			// condition leaves no trace.
			string[] tmp = condition.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < tmp.Length; i++)
			{
				parsed.Add(tmp[i]);
			}
			parsed.Sort();
			return parsed;
		}




		/// <summary>
		/// Returns one lower-cased .ph name per group, parallel to the list passed in.
		/// </summary>
		public static List<string> getFileNames(List<KeyValuePair<List<SubSystemContainer>, string>> grouped_subsystem_modules)
		{
			bool number_possible_to_get = false;


			Regex regex_has_characters_before = new Regex(@"^.*[A-Za-z_]", RegexOptions.CultureInvariant);
			Regex regex_numeric_end = new Regex(@"\d+$");
			List<string> file_names_per_subsystem_module = new List<string>();

			string number = null;
			for (int i = 0; i < grouped_subsystem_modules.Count; i++)
			{
				SubSystemContainer item_tag = grouped_subsystem_modules[i].Key[0];
				string file_name;
				if (regex_numeric_end.Match(item_tag.ShortName) != null)
				{
					Module module_1 = item_tag.corresponding_module;
					// Looks for the first group whose module compares equal to this one and takes
					// the numeric end of that module's ShortName. If UART1 and UART2 have equal
					// modules and UART1 comes first, both get "uart1.ph" and so share one include
					// file.
					for (int j = 0; j < grouped_subsystem_modules.Count; j++)
					{
						Module module_2 = grouped_subsystem_modules[j].Key[0].corresponding_module;
						if (module_1.Compare(module_2))
						{
							number = regex_numeric_end.Match(module_2.ShortName).Value;
							number_possible_to_get = true;
							break;
						}
						number_possible_to_get = false;
					}

					// numeric postfix taken from the first equal module, else the whole short name
					if (number_possible_to_get)
						file_name = regex_has_characters_before.Match(item_tag.ShortName).Value + number;
					else
						file_name = item_tag.ShortName;
				}
				else
				{
					file_name = regex_has_characters_before.Match(item_tag.ShortName).Value;
				}
				// Lower-casing makes names such as "UART1" and "uart1" produce the same file.
				file_names_per_subsystem_module.Add((file_name + ".ph").ToLower());
			}

			return file_names_per_subsystem_module;
		}


		/**
		 * Merges the document of another input into this one. What only some inputs hold is kept
		 * under their conditions, cpuis("<device name>") joined with "||", and sifElements counts
		 * the inputs that hold it. A null other, from an input that failed to convert, changes
		 * nothing.
		 */
		public void UpdateFrom(PerfileXML other)
		{
			if (other == null)
				return;

			// On the first merge, this document's own items take its condition; later merges find
			// them counted already.
			string own_condition = "cpuis(\"" + mName + "\")";
			foreach (SubSystem sub in mSubSystems)
				SetOwnCondition(sub, own_condition);

			string condition = "cpuis(\"" + other.mName + "\")";
			foreach (SubSystem other_sub in other.mSubSystems)
			{
				// Subsystems are matched by Name. A name new to this document gets an empty
				// subsystem, which the merge below fills and counts once.
				SubSystem sub = mSubSystems.Find(s => s.Name == other_sub.Name);
				if (sub == null)
				{
					sub = new SubSystem();
					sub.Name = other_sub.Name;
					mSubSystems.Add(sub);
				}
				MergeSubSystem(sub, other_sub, other, condition);
			}
		}

		private static void AddCondition(ref string sifCondition, ref int sifElements, string condition)
		{
			// Adding "cpuis A" to "" gives "cpuis A" with count 1. The same condition added twice
			// appears once in the string but is counted twice.
			sifCondition = sortAndRemoveDuplicatesFromSifCondition(sifCondition + "||" + condition);
			sifElements++;
		}

		private void SetOwnCondition(SubSystem sub, string condition)
		{
			// A count of 0 marks an item that has never been given a condition.
			if (sub.sifElements == 0)
				AddCondition(ref sub.sifCondition, ref sub.sifElements, condition);
			foreach (object item in sub.Items)
			{
				if (item.GetType() == typeof(SubSystem))
					SetOwnCondition((SubSystem)item, condition);
				else
				{
					SubSystemContainer container = (SubSystemContainer)item;
					if (container.sifElements == 0)
						AddCondition(ref container.sifCondition, ref container.sifElements, condition);
					// Expects every container's id to have a module in mComponents, which
					// ValidateTopModules checks.
					SetSlicesCondition(mComponents.Find(m => m.id == container.id).SubModules, condition, true);
				}
			}
		}

		/**
		 * Gives the condition to every slice of a slices tree; with only_new, to those that have
		 * none yet.
		 */
		private static void SetSlicesCondition(SubModule slices, string condition, bool only_new)
		{
			// With only_new set, slices that already have a count keep their conditions unchanged.
			if (slices == null || slices.Items == null)
				return;
			foreach (object item in slices.Items)
			{
				if (item.GetType() == typeof(SubModule))
					SetSlicesCondition((SubModule)item, condition, only_new);
				else if (!only_new || ((SubModuleContainer)item).sifElements == 0)
					AddCondition(ref ((SubModuleContainer)item).sifCondition, ref ((SubModuleContainer)item).sifElements, condition);
			}
		}

		private void MergeSubSystem(SubSystem sub, SubSystem other_sub, PerfileXML other, string condition)
		{
			// Every merge into a subsystem counts the other input once for it, even if the other
			// input adds no new items.
			AddCondition(ref sub.sifCondition, ref sub.sifElements, condition);
			List<object> items = new List<object>(sub.Items ?? new object[0]);
			foreach (object other_item in other_sub.Items)
			{
				if (other_item.GetType() == typeof(SubSystem))
				{
					SubSystem other_child = (SubSystem)other_item;
					SubSystem child = (SubSystem)items.Find(item => item.GetType() == typeof(SubSystem) && ((SubSystem)item).Name == other_child.Name);
					if (child == null)
					{
						child = new SubSystem();
						child.Name = other_child.Name;
						items.Add(child);
					}
					MergeSubSystem(child, other_child, other, condition);
					continue;
				}

				SubSystemContainer other_container = (SubSystemContainer)other_item;
				Module other_module = other.mComponents.Find(m => m.id == other_container.id);
				List<SubSystemContainer> same_name = items.FindAll(item => item.GetType() == typeof(SubSystemContainer) && ((SubSystemContainer)item).ShortName == other_container.ShortName).ConvertAll(item => (SubSystemContainer)item);
				// The copy starts with only the other input's condition, whatever condition it had
				// before.
				SubSystemContainer added = new SubSystemContainer(other_container);
				added.sifCondition = "";
				added.sifElements = 0;
				AddCondition(ref added.sifCondition, ref added.sifElements, condition);

				if (same_name.Count == 0)
				{
					// A new container brings its module, under an id that no module here has.
					int number = mComponents.Count;
					// The new id is "xml" followed by the first free number from the module count
					// up: with three modules and "xml3" taken, it becomes "xml4". The other
					// document's Module object itself is renamed and added here, so both documents
					// hold it afterwards.
					while (mComponents.Exists(m => m.id == "xml" + number))
						number++;
					other_module.id = "xml" + number;
					SetSlicesCondition(other_module.SubModules, condition, false);
					mComponents.Add(other_module);
					added.id = other_module.id;
					added.corresponding_module = other_module;
					items.Add(added);
					continue;
				}

				// A container with the same ShortName and the same base takes the new condition
				// itself. Otherwise a new container for the other base is added, sharing the
				// existing module, whose slices are merged either way.
				SubSystemContainer container = same_name.Find(c => c.@base == other_container.@base) ?? same_name[0];
				Module module = mComponents.Find(m => m.id == container.id);
				MergeSlices(module.SubModules, other_module.SubModules, condition);
				if (container.@base == other_container.@base)
					AddCondition(ref container.sifCondition, ref container.sifElements, condition);
				else
				{
					added.id = module.id;
					added.corresponding_module = module;
					items.Add(added);
				}
			}
			sub.Items = items.ToArray();
		}

		/**
		 * Merges another slices tree into this one: a slice equal to one at the same place takes
		 * the condition too, and the others are added with it.
		 */
		private static void MergeSlices(SubModule slices, SubModule other_slices, string condition)
		{
			if (other_slices == null || other_slices.Items == null)
				return;
			// slices.Items may be null; the merged list replaces it at the end.
			List<object> items = new List<object>(slices.Items ?? new object[0]);
			foreach (object other_item in other_slices.Items)
			{
				if (other_item.GetType() == typeof(SubModule))
				{
					SubModule other_sub = (SubModule)other_item;
					SubModule sub = (SubModule)items.Find(item => item.GetType() == typeof(SubModule) && ((SubModule)item).Name == other_sub.Name);
					if (sub != null)
						MergeSlices(sub, other_sub, condition);
					else
					{
						SetSlicesCondition(other_sub, condition, false);
						items.Add(other_sub);
					}
					continue;
				}

				SubModuleContainer other_slice = (SubModuleContainer)other_item;
				// A slice counts as the same when its mOffset matches and CompareWith accepts it.
				// A new slice is added as the other document's object, and in both cases it
				// receives the condition.
				SubModuleContainer slice = (SubModuleContainer)items.Find(item => item.GetType() == typeof(SubModuleContainer) && ((SubModuleContainer)item).mOffset == other_slice.mOffset && ((SubModuleContainer)item).CompareWith(other_slice));
				if (slice == null)
				{
					slice = other_slice;
					items.Add(slice);
				}
				AddCondition(ref slice.sifCondition, ref slice.sifElements, condition);
			}
			slices.Items = items.ToArray();
		}


		/**
		 * Writes message to log
		 */
		private void SendMessage(string message, List<string> messageQueue, Mutex messageQueueMutex)
		{
			// Does nothing when either the list or the mutex is null. The mutex serializes appends
			// with other threads that share the list.
			if (messageQueue != null && messageQueueMutex != null) {
				messageQueueMutex.WaitOne();
				messageQueue.Add(message);
				messageQueueMutex.ReleaseMutex();
			}
		}
	}


}
