using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using System.Xml.Schema;

namespace Agilent.Cdf.Api.Hardware.FrontPanel
    {
    /// <summary>
    /// Reads, parses, validates XML front panel configuration file
    /// </summary>
    public class FrontPanelXmlReader
        {
            #region members
            /// <summary>
            /// Starts true so a reader that never validates reports success; ValidateXmlFile resets
            /// it to true and the validation handler only ever clears it.
            /// </summary>
            bool SuccessValidatingXmlFile = true ;
            /// <summary>
            /// Grows across validation events and is never cleared, so each logged message repeats
            /// every earlier error from this reader.
            /// </summary>
            string m_errorString;
            private int m_LoggingLevel;
            string m_xmlConfigFile;
            string m_xmlSchemaFile;
            System.Xml.XmlDocument m_xmlDoc = null;
            #endregion

            #region constructors

            /// <summary>
            /// Constructor that builds the class object we use for parsing an XML front panel config file and prepares 
            /// it for notations about our hardware
            /// </summary>
            /// <param name="xmlConfigFile">The file that stores XML data about the configuration of the front panel on the LXI hardware</param>
            /// <param name="xmlSchemaFile">The file that store information about the Schema - data about the format and structure of the front panel XML config file</param>
            public FrontPanelXmlReader( string xmlConfigFile, string xmlSchemaFile )
                {
                m_xmlConfigFile = xmlConfigFile;
                m_xmlSchemaFile = xmlSchemaFile;
                m_xmlDoc = new System.Xml.XmlDocument( );
                // With no resolver, Load fetches no external DTDs or entities, so a config file
                // naming one neither reaches the network nor expands outside content.
                m_xmlDoc.XmlResolver = null;
                // The whole file is parsed here, so a missing or malformed config throws from the
                // constructor before any schema check runs.
                m_xmlDoc.Load( xmlConfigFile );
                }

            #endregion

            /// <summary>
            /// This property indicates we want debug messages to go to the Windows Event Log
            /// </summary>
            public int XmlReaderLoggingLevel
                {
                get { return m_LoggingLevel; }
                set { m_LoggingLevel = value; }
                }
            
            /// <summary>
            /// Logs message with log level level if not squelched
            /// </summary>
            /// <param name="level">The level of the log message</param>
            /// <param name="message">The log message</param>
            void Log( int level, string message )
                {
                //m_loggingLevel specifies the verbosity of logging.  if requested verbosity >= level of this message then we log
                if( m_LoggingLevel >= level )
                    EventLogHelper.WriteEntry( message, EventLogEntryType.Information, 4 );
                }

            #region validation

            /// <summary>
            /// Helper function used to validate our XML document.
            /// We're essentially extending an object with a function that we have now. the function will be an event handler
            /// activated when you start the XmlReader for the task of validating the XML file
            /// I push validation result information to errorString and log it at the end of the LogDebug message
            /// </summary>
            /// <param name="sender">Not used</param>
            /// <param name="args">Holds arguments for the validation event</param>
            private void ValidationEventHandle( object sender, System.Xml.Schema.ValidationEventArgs args )
                {
                // Any event, warning or error, marks the file as failed, so ValidateXmlFile
                // returns false even when the schema only raised warnings.
                SuccessValidatingXmlFile = false;
                m_errorString = m_errorString + "Validation error: " + args.Message + "\n";

                if( XmlSeverityType.Warning == args.Severity )
                    {
                    m_errorString += "No schema found to enforce validation.\n";
                    }
                else if( XmlSeverityType.Error == args.Severity )
                    {
                    m_errorString += "Validation error occurred when validating the instance document\n";
                    }

                if( args.Exception != null )
                    {
                    // The order written is source, line position, then line number, so the column
                    // comes before the line in the log.
                    m_errorString += args.Exception.SourceUri + "," + args.Exception.LinePosition + "," + args.Exception.LineNumber + "\n";
                    }
                // The whole accumulated string is logged at level 1, so with several errors the
                // first ones appear once per later event.
                Log( 1, m_errorString );
                }

            #endregion

            /// <summary>
            /// Gets the number of rows from the .xmlConfigFile
            /// </summary>
            /// <returns>Number of rows from the the .xmlConfigFile</returns>
            public int NumberOfRows
                {
                get
                    {
                    return GetIntegerValueForTagName( "Rows" );
                    }
                }

            /// <summary>
            /// Gets the number of columns from the .xmlConfigFile
            /// </summary>
            /// <returns>Number of columns from the the .xmlConfigFile</returns>
            public int NumberOfColumns
                {
                get
                    {
                    return GetIntegerValueForTagName( "Columns" );
                    }
                }

            /// <summary>
            /// Strips a namespace from a node
            /// </summary>
            /// <param name="s">node to strip</param>
            /// <returns>name of node that has its namespace removed</returns>
            private static string GetNodeName( string s )
            {
                // Only this exact prefix is recognised; an element using any other namespace
                // prefix keeps its prefix and matches none of the names compared later.
                const string nameSpace = "mstns:";
                int idx = nameSpace.Length;

                // Contains is used rather than StartsWith, but Substring always cuts the first six
                // characters, so the prefix must lead the name for the result to be right.
                return s.Contains( nameSpace) ? s.Substring( idx ) : s;
            }
            /// <summary>
            /// Gets integer value from XML document given its associated tag.
            /// </summary>
            /// <param name="tagName">tag associated with value to retrieve</param>
            /// <returns>the value associated tag</returns>
            private int GetIntegerValueForTagName( string tagName )
                {
                XmlNodeList nodeList = null;

                // The plain tag is tried first and the prefixed form only when it finds nothing;
                // if both forms are present, only the plain ones are seen.
                nodeList = m_xmlDoc.GetElementsByTagName( tagName );
                if( nodeList.Count == 0 )
                    {
                    nodeList = m_xmlDoc.GetElementsByTagName( "mstns:" + tagName );
                    if( nodeList.Count == 0 )
                        {
                        // A missing tag throws rather than returning a default, so every property
                        // built on these getters throws when its element is absent.
                        throw new System.ArgumentException( "No element matches:" + tagName );
                        }
                    }
                // Only the first match counts; later elements with the same tag are ignored. Text
                // that is not a valid Int32 throws FormatException or OverflowException.
                return System.Convert.ToInt32( nodeList.Item( 0 ).InnerText );

                }
            /// <summary>
            /// Gets double value from XML document given its tag.
            /// </summary>
            /// <param name="tagName">tag associated with value to retrieve</param>
            /// <returns>the value associated tag</returns>
            private double GetDoubleValueForTagName( string tagName )
                {
                XmlNodeList nodeList = null;

                nodeList = m_xmlDoc.GetElementsByTagName( tagName );
                if( nodeList.Count == 0 )
                    {
                    nodeList = m_xmlDoc.GetElementsByTagName( "mstns:" + tagName );
                    if( nodeList.Count == 0 )
                        {
                        throw new System.ArgumentException( "No element matches:" + tagName );
                        }
                    }
                return System.Convert.ToDouble( nodeList.Item( 0 ).InnerText );

                }
            /// <summary>
            /// Gets boolean value from xml doc given its tag.
            /// </summary>
            /// <param name="tagName">tag associated with value to retrieve</param>
            /// <returns>the value associated tag</returns>
            private bool GetBooleanValueForTagName( string tagName )
                {
                XmlNodeList nodeList = null;

                nodeList = m_xmlDoc.GetElementsByTagName( tagName );
                if( nodeList.Count == 0 )
                    {
                    nodeList = m_xmlDoc.GetElementsByTagName( "mstns:" + tagName );
                    if( nodeList.Count == 0 )
                        {
                        throw new System.ArgumentException( "No element matches:" + tagName );
                        }
                    }
                // Convert.ToBoolean accepts only "True" or "False" in any case, with surrounding
                // white space allowed; "1" or "0" throws FormatException.
                return System.Convert.ToBoolean( nodeList.Item( 0 ).InnerText );

                }
            /// <summary>
            /// Gets byte from xml document given its tag.
            /// </summary>
            /// <param name="tagName">tag associated with value to retrieve</param>
            /// <returns>the value associated tag</returns>
            private byte GetByteValueForTagName( string tagName )
                {
                XmlNodeList nodeList = null;

                nodeList = m_xmlDoc.GetElementsByTagName( tagName );
                if( nodeList.Count == 0 )
                    {
                    nodeList = m_xmlDoc.GetElementsByTagName( "mstns:" + tagName );
                    if( nodeList.Count == 0 )
                        {
                        throw new System.ArgumentException( "No element matches:" + tagName );
                        }
                    }
                // Values above 255 or below 0 throw OverflowException rather than wrapping.
                return System.Convert.ToByte( nodeList.Item( 0 ).InnerText );
                }
            /// <summary>
            /// As its name suggests, this is a convenient function for getting XmlNodeLists given an input string
            /// </summary>
            /// <param name="tagName">name of nodelist to retrieve</param>
            /// <returns>nodelist</returns>
            private XmlNodeList GetXmlNodeList( string tagName )
                {
                XmlNodeList nodeList = null;

                nodeList = m_xmlDoc.GetElementsByTagName( tagName );
                if( nodeList.Count == 0 )
                    {
                    nodeList = m_xmlDoc.GetElementsByTagName( "mstns:" + tagName );
                    if( nodeList.Count == 0 )
                        {
                        // Callers that loop over the result never see an empty list; having no
                        // such element at all is an error.
                        throw new System.ArgumentException( "No element matches:" + tagName );
                        }
                    }
                return nodeList;
                }
            /// <summary>
            /// Helper function to get the hubSpecs from the config file as the name suggests.
            /// </summary>
            /// <returns></returns>
            public IList<HubSpec> GetHubSpecs()
                {
                int i;
                HubSpec hubSpec;
                string sName;

                List<HubSpec> hubList = new List<HubSpec>();
                XmlNodeList rowColSpec = GetXmlNodeList( "hubSpec" );

                for( i = 0; i < rowColSpec.Count; i++ )
                    {
                    // Child elements that are missing leave their fields at 0, so a hubSpec with
                    // no IdVendor yields vendor 0 rather than an error.
                    hubSpec = new HubSpec();
                    XmlNode node = rowColSpec[i];
                    foreach( XmlNode childnode in node.ChildNodes )
                        {
                        sName = GetNodeName( childnode.Name );
                        if( sName == "IdVendor" )
                            {
                            // Parsed as decimal text, so a value written in hex such as "0x0424"
                            // throws FormatException.
                            hubSpec.IdVendor = System.Convert.ToInt32( childnode.InnerText );
                            }
                        else if( sName == "IdProduct" )
                            {
                            hubSpec.IdProduct = System.Convert.ToInt32( childnode.InnerText );
                            }
                        else if( sName == "PortNumberAttachedToFrontPanelProcessor" )
                            {
                            hubSpec.PortNumberAttachedToFrontPanelProcessor = System.Convert.ToInt32( childnode.InnerText );
                            }
                        }
                    hubList.Add( hubSpec );
                    }
                return hubList;
                }

            /// <summary>
            /// Reads key definitions from the XML file and converts to an array of keys
            /// </summary>
            /// <returns> Returns the XML info as an array of AgilentFrontPanelKeys - the internal representation of what
            /// keys should be on the front panel.</returns>
            public AgilentFrontPanelKey[] GetKeys()
                {
                int i;
                int column = 0, row = 0, keyIndex=0;
                bool EmitBootKeyIfBooting = false;
                string ButtonLabel = null;
                string ButtonForm = null;
                AgilentFrontPanelKey[] keys;
                string sName;

                // get the number of rows and columns
                int iKeyRows = GetIntegerValueForTagName( "Rows" );
                int iKeyColumns = GetIntegerValueForTagName( "Columns" );

                // Sized from Rows times Columns, so a rowColSpec whose row or column lies outside
                // that grid throws IndexOutOfRangeException when its key is stored.
                keys = new AgilentFrontPanelKey[ iKeyRows * iKeyColumns ];

                // create keys from the xml data
                XmlNodeList rowColSpec = GetXmlNodeList( "rowColSpec" );
                // row, column, label, form and EmitBootKeyIfBooting are declared outside this loop
                // and never reset, so a rowColSpec that omits one inherits the value from the
                // previous spec.
                for( i = 0; i < rowColSpec.Count; i++ )
                    {
                    XmlNode node = rowColSpec[i];
                    foreach( XmlNode childnode in node.ChildNodes )
                        {
                        sName = GetNodeName( childnode.Name );
                        if( sName == "row" )
                            {
                            row = System.Convert.ToInt32( childnode.InnerText );
                            }
                        else if( sName == "column" )
                            {
                            column = System.Convert.ToInt32( childnode.InnerText );
                            // index into the key array
                            keyIndex = column + row * iKeyColumns;
                            }
                        else if( sName == "buttonLabel" )
                            {
                            ButtonLabel = childnode.InnerText;
                            }
                        else if( sName == "EmitBootKeyIfBooting" )
                            {
                            EmitBootKeyIfBooting = System.Convert.ToBoolean( childnode.InnerText );
                            }
                        else if( sName == "qwertyKey" )
                            {
                            QwertyKey qwertyKey = new QwertyKey();
                            // A later spec with the same row and column replaces the earlier key
                            // in this slot.
                            keys[keyIndex] = qwertyKey;
                            qwertyKey.Row = row;
                            qwertyKey.Column = column;
                            // The boot flag is copied when the key element is met, so
                            // EmitBootKeyIfBooting must appear before the key element in the spec
                            // to take effect.
                            qwertyKey.EmitBootKeyIfBooting = EmitBootKeyIfBooting;
                            foreach( XmlNode keyChildNode in childnode.ChildNodes )
                                {
                                sName = GetNodeName( keyChildNode.Name );
                                if( sName == "hidModifier" )
                                    {
                                    qwertyKey.HidModifier = System.Convert.ToInt32( keyChildNode.InnerText );
                                    }
                                else if( sName == "hidKeycode" )
                                    {
                                    qwertyKey.HidKeyCode = System.Convert.ToInt32( keyChildNode.InnerText );
                                    }
                                }
                            // continue only skips to the next child element; buttonForm after the
                            // key element is still read, and the label and form are applied after
                            // the loop.
                            continue;
                            }
                        else if( sName == "rowColumnKey" )
                            {
                            RowColumnKey rowColumnKey = new RowColumnKey();
                            keys[keyIndex] = rowColumnKey;
                            rowColumnKey.Row = row;
                            rowColumnKey.Column = column;
                            rowColumnKey.EmitBootKeyIfBooting = EmitBootKeyIfBooting;
                            foreach( XmlNode keyChildNode in childnode.ChildNodes )
                                {
                                sName = GetNodeName( keyChildNode.Name );
                                if( sName == "isMapped" )
                                    {
                                    rowColumnKey.IsMapped = System.Convert.ToBoolean( keyChildNode.InnerText );
                                    }
                                // we allow for multiple mapSpecs per key.  for example, the RPG
                                // equals key might route to one key (as a double click for ex.) 
                                // when in SimpleScope mode and route to another in RefSignalAnalyzer
                                else if( sName == "mapSpec" )
                                    {
                                    int virtualModifier = 0;
                                    byte virtualKeycode = 0, scanCode = 0;
                                    string applicationSet = null;
                                    foreach( XmlNode mapSpecNode in keyChildNode.ChildNodes )
                                        {
                                        sName = GetNodeName( mapSpecNode.Name );
                                        if( sName == "VirtualModifier" )
                                            {
                                            virtualModifier = System.Convert.ToInt32( mapSpecNode.InnerText );
                                            }
                                        else if( sName == "VirtualKeycode" )
                                            {
                                            virtualKeycode = System.Convert.ToByte( mapSpecNode.InnerText );
                                            }
                                        else if( sName == "scanCode" )
                                            {
                                            scanCode = System.Convert.ToByte( mapSpecNode.InnerText );
                                            }
                                        else if( sName == "applicationSet" )
                                            {
                                            applicationSet = mapSpecNode.InnerText;
                                            }
                                        }
                                    // Each mapSpec adds its own mapping; fields it omits fall back
                                    // to 0 or null here, not to values from an earlier mapSpec.
                                    rowColumnKey.AddMapping( virtualModifier, virtualKeycode, scanCode, applicationSet );
                                    }
                                }
                            continue;
                            }
                        else if( sName == "volumeKey" )
                            {
                            VolumeKey volumeKey = new VolumeKey();
                            keys[keyIndex] = volumeKey;
                            volumeKey.Row = row;
                            volumeKey.Column = column;
                            volumeKey.EmitBootKeyIfBooting = EmitBootKeyIfBooting;
                            foreach( XmlNode keyChildNode in childnode.ChildNodes )
                                {
                                sName = GetNodeName( keyChildNode.Name );
                                if( sName == "LSB" )
                                    {
                                    volumeKey.LeastSignificantByte = System.Convert.ToByte( keyChildNode.InnerText );
                                    }
                                else if( sName == "MSB" )
                                    {
                                    volumeKey.MostSignificantByte = System.Convert.ToByte( keyChildNode.InnerText );
                                    }
                                }
                            continue;
                            }
                        else if( sName == "uniqueKey" )
                            {
                            UniqueKey uniqueKey = new UniqueKey();
                            keys[keyIndex] = uniqueKey;
                            uniqueKey.Row = row;
                            uniqueKey.Column = column;
                            uniqueKey.EmitBootKeyIfBooting = EmitBootKeyIfBooting;
                            foreach( XmlNode keyChildNode in childnode.ChildNodes )
                                {
                                sName = GetNodeName( keyChildNode.Name );
                                if( sName == "LSB" )
                                    {
                                    uniqueKey.LeastSignificantByte = System.Convert.ToByte( keyChildNode.InnerText );
                                    }
                                else if( sName == "MSB" )
                                    {
                                    uniqueKey.MostSignificantByte = System.Convert.ToByte( keyChildNode.InnerText );
                                    }
                                }
                            continue;
                            }
                        else if( sName == "buttonForm" )
                            {
                            ButtonForm = childnode.InnerText;
                            }
                        }
                    // If a spec holds no key element, this slot may still be null, or hold the key
                    // of an earlier spec at the same index, and gets this spec's label and form.
                    keys[keyIndex].ButtonLabel = ButtonLabel;
                    keys[keyIndex].ButtonForm = ButtonForm;
                    }
                return keys;
                }

            #region read ApplicationSets

            /// <summary>
            /// Retrieves the key configuration for row/column keys
            /// </summary>
            /// <returns></returns>
            public IList<ApplicationSet> RowColumnKeyApplicationSets()
                {
                List<ApplicationSet> applicationSets = new List<ApplicationSet>();
                ApplicationSet applicationSet = null;
                string applicationSetName, sName;
                int applicationSetIndex;

                // All four ApplicationSet readers scan the same elements and differ only in the
                // name substring they accept.
                XmlNodeList applicationSetNode = GetXmlNodeList("ApplicationSet");
                for( applicationSetIndex = 0; applicationSetIndex < applicationSetNode.Count; applicationSetIndex++ )
                    {
                    applicationSet = null;
                    XmlNode node = applicationSetNode[applicationSetIndex];
                    foreach( XmlNode childnode in node.ChildNodes )
                        {
                        sName = GetNodeName( childnode.Name );
                        if( sName == "applicationSetName" )
                            {
                            applicationSetName = childnode.InnerText;
                            // A substring test, so any set name containing "RowColumnKey" is
                            // accepted, in any position.
                            if( applicationSetName.Contains( "RowColumnKey" ) == true )
                                {
                                applicationSet = new ApplicationSet( applicationSetName );
                                }
                            }
                        else if( sName == "applicationName" && applicationSet != null )
                            {
                            applicationSet.AddApplication( childnode.InnerText );
                            }
                        }
                    // Sets whose name does not match are dropped; a matching set with no
                    // applications is still returned, empty.
                    if( applicationSet != null )
                        {
                        applicationSets.Add( applicationSet );
                        }
                    }
                return applicationSets;
                }
            /// <summary>
            /// Retrieves the key configuration for RpgEquals key
            /// </summary>
            /// <returns></returns>
            public IList<ApplicationSet> RpgAsKeyApplicationSets()
                {
                List<ApplicationSet> applicationSets = new List<ApplicationSet>();
                ApplicationSet applicationSet = null;
                string applicationSetName, sName;
                int applicationSetIndex;

                XmlNodeList applicationSetNode = GetXmlNodeList("ApplicationSet");
                for( applicationSetIndex = 0; applicationSetIndex < applicationSetNode.Count; applicationSetIndex++ )
                    {
                    applicationSet = null;
                    XmlNode node = applicationSetNode[applicationSetIndex];
                    foreach( XmlNode childnode in node.ChildNodes )
                        {
                        sName = GetNodeName( childnode.Name );
                        if( sName == "applicationSetName" )
                            {
                            applicationSetName = childnode.InnerText;
                            // Substring match on the full phrase; case must match exactly.
                            if( applicationSetName.Contains( "RPG Equals Key Applications" ) == true )
                                {
                                applicationSet = new ApplicationSet( applicationSetName );
                                }
                            }
                        else if( sName == "applicationName" && applicationSet != null )
                            {
                            applicationSet.AddApplication( childnode.InnerText );
                            }
                        }
                    if( applicationSet != null )
                        {
                        applicationSets.Add( applicationSet );
                        }
                    }
                return applicationSets;
                }
            /// <summary>
            /// Retrieves the key configuration for RpgEquals MouseWheel
            /// </summary>
            /// <returns></returns>
            public IList<ApplicationSet> RpgAsMouseWheelApplicationSets()
                {
                List<ApplicationSet> applicationSets = new List<ApplicationSet>();
                ApplicationSet applicationSet = null;
                string applicationSetName, sName;
                int applicationSetIndex;

                XmlNodeList applicationSetNode = GetXmlNodeList("ApplicationSet");
                for( applicationSetIndex = 0; applicationSetIndex < applicationSetNode.Count; applicationSetIndex++ )
                    {
                    applicationSet = null;
                    XmlNode node = applicationSetNode[applicationSetIndex];
                    foreach( XmlNode childnode in node.ChildNodes )
                        {
                        sName = GetNodeName( childnode.Name );
                        if( sName == "applicationSetName" )
                            {
                            applicationSetName = childnode.InnerText;
                            // Substring match on the full phrase; case must match exactly.
                            if( applicationSetName.Contains( "RPG Equals MouseWheel Applications" ) == true )
                                {
                                applicationSet = new ApplicationSet( applicationSetName );
                                }
                            }
                        else if( sName == "applicationName" && applicationSet != null )
                            {
                            applicationSet.AddApplication( childnode.InnerText );
                            }
                        }
                    if( applicationSet != null )
                        {
                        applicationSets.Add( applicationSet );
                        }
                    }
                return applicationSets;
                }
            /// <summary>
            /// Retrieves the key configuration for RpgEquals NoOperation
            /// </summary>
            /// <returns></returns>
            public IList<ApplicationSet> RpgAsNoOperationApplicationSets()
                {
                List<ApplicationSet> applicationSets = new List<ApplicationSet>();
                ApplicationSet applicationSet = null;
                string applicationSetName, sName;
                int applicationSetIndex;

                XmlNodeList applicationSetNode = GetXmlNodeList("ApplicationSet");
                for( applicationSetIndex = 0; applicationSetIndex < applicationSetNode.Count; applicationSetIndex++ )
                    {
                    applicationSet = null;
                    XmlNode node = applicationSetNode[applicationSetIndex];
                    foreach( XmlNode childnode in node.ChildNodes )
                        {
                        sName = GetNodeName( childnode.Name );
                        if( sName == "applicationSetName" )
                            {
                            applicationSetName = childnode.InnerText;
                            // Substring match on the full phrase; case must match exactly.
                            if( applicationSetName.Contains( "RPG Equals NoOperation Applications" ) == true )
                                {
                                applicationSet = new ApplicationSet( applicationSetName );
                                }
                            }
                        else if( sName == "applicationName" && applicationSet != null )
                            {
                            applicationSet.AddApplication( childnode.InnerText );
                            }
                        }
                    if( applicationSet != null )
                        {
                        applicationSets.Add( applicationSet );
                        }
                    }
                return applicationSets;
                }
            #endregion

            /// <summary>
            /// Gets logging level from the XML document
            /// </summary>
            /// <returns></returns>
            public int LoggingLevel
                {
                get
                    {
                    return GetIntegerValueForTagName( "LoggingLevel" );
                    }
                }

            /// <summary>
            /// Gets rpg multiplier from the XML document
            /// </summary>
            /// <returns></returns>
            public double RpgMultiplier
                {
                get
                    {
                    return GetDoubleValueForTagName( "rpgMultiplier" );
                    }
                }

            /// <summary>
            /// Gets rpg clockwise key code from the XML document
            /// </summary>
            /// <returns></returns>
            public byte RpgClockwiseKeyCode
                {
                get
                    {
                    return GetByteValueForTagName( "rpgClockwiseKeyCode" );
                    }
                }
            /// <summary>
            /// Gets rpg clockwise modifier from the XML document
            /// </summary>
            /// <returns></returns>
            public int RpgClockwiseModifier
                {
                get
                    {
                    return GetIntegerValueForTagName( "rpgClockwiseModifier" );
                    }
                }
            /// <summary>
            /// Gets rpg clockwise scan code from the XML document
            /// </summary>
            /// <returns></returns>
            public byte RpgClockwiseScanCode
                {
                get
                    {
                    return GetByteValueForTagName( "rpgClockwiseScanCode" );
                    }
                }
            /// <summary>
            /// Gets rpg counterclockwise key code from the XML document
            /// </summary>
            /// <returns></returns>
            public byte RpgCounterclockwiseKeyCode
                {
                get
                    {
                    return GetByteValueForTagName( "rpgCounterclockwiseKeyCode" );
                    }
                }
            /// <summary>
            /// Gets rpg counterclockwise modifier from the XML document
            /// </summary>
            /// <returns></returns>
            public int RpgCounterclockwiseModifier
                {
                get
                    {
                    return GetIntegerValueForTagName( "rpgCounterclockwiseModifier" );
                    }
                }
            /// <summary>
            /// Gets rpg counterclockwise scan code from the XML document
            /// </summary>
            /// <returns></returns>
            public byte RpgCounterclockwiseScanCode
                {
                get
                    {
                    return GetByteValueForTagName( "rpgCounterclockwiseScanCode" );
                    }
                }
            /// <summary>
            /// Gets rpg Digitally Filter from the XML document
            /// </summary>
            /// <returns></returns>
            public bool RpgDigitallyFilter
                {
                get
                    {
                    return GetBooleanValueForTagName( "rpgDigitallyFilter" );
                    }
                }
            /// <summary>
            /// Gets BootHidModifier from the XML document
            /// </summary>
            /// <returns></returns>
            public byte BootHidModifier
                {
                get
                    {
                    return GetByteValueForTagName( "BootHidModifier" );
                    }
                }
            /// <summary>
            /// Gets BootHidKeycode from the XML document
            /// </summary>
            /// <returns></returns>
            public byte BootHidKeyCode
                {
                get
                    {
                    return GetByteValueForTagName( "BootHidKeycode" );
                    }
                }
            /// <summary>
            /// Gets MinimizePowerAtStart from the XML document
            /// </summary>
            /// <returns></returns>
            public bool MinimizePowerAtStart
                {
                get
                    {
                    return GetBooleanValueForTagName( "MinimizePowerAtStart" );
                    }
                }
            /// <summary>
            /// Gets SendRpgViaDataIO from the XML document
            /// </summary>
            /// <returns></returns>
            public bool SendRpgViaDataIO
                {
                get
                    {
                    // The element read is "SendRpgViaDataIo", with a lowercase final o, which
                    // differs from this property's name.
                    return GetBooleanValueForTagName( "SendRpgViaDataIo" );
                    }
                }
            /// <summary>
            /// Gets SendRpgViaKeyboard from the XML document
            /// </summary>
            /// <returns></returns>
            public bool SendRpgViaKeyboard
                {
                get
                    {
                    return GetBooleanValueForTagName( "SendRpgViaKeyboard" );
                    }
                }
            /// <summary>
            /// Gets SendRpgViaMouse from the XML document
            /// </summary>
            /// <returns></returns>
            public bool SendRpgViaMouse
                {
                get
                    {
                    return GetBooleanValueForTagName( "SendRpgViaMouse" );
                    }
                }
            /// <summary>
            /// Gets RpgInterruptsOnlyOnINT0 from the XML document
            /// </summary>
            /// <returns></returns>
            public bool RpgInterruptsOnlyOnINT0
                {
                get
                    {
                    return GetBooleanValueForTagName( "RpgInterruptsOnlyOnINT0" );
                    }
                }
            /// <summary>
            /// Gets RpgViaMouseRightShift from the XML document
            /// </summary>
            /// <returns></returns>
            public byte RpgViaMouseRightShift
                {
                get
                    {
                    return GetByteValueForTagName( "RpgViaMouseRightShift" );
                    }
                }
            /// <summary>
            /// Gets RpgViaKeyboardClockwiseKey from the XML document
            /// </summary>
            /// <returns></returns>
            public byte RpgViaKeyboardClockwiseKey
                {
                get
                    {
                    return GetByteValueForTagName( "RpgViaKeyboardClockwiseKey" );
                    }
                }
            /// <summary>
            /// Gets RpgViaKeyboardCounterclockwiseKey from the XML document
            /// </summary>
            /// <returns></returns>
            public byte RpgViaKeyboardCounterclockwiseKey
                {
                get
                    {
                    return GetByteValueForTagName( "RpgViaKeyboardCounterclockwiseKey" );
                    }
                }

            /// <summary>
            ///  Convert the key map to a set of bytes to send to firmware 
            /// </summary>
            ///  It is desirable for the software in this class to provide data which can 
            ///  be sent to the front panel hardware via the SendCommand method.  The structure 
            ///  of the data is specific to the front panel hardware.  The key map is always 
            ///  used so this function ensures the data is formatted correctly.  By keeping all 
            ///  knowledge of the hardware's API in this un-reused sector of the software, it 
            ///  is expected that the re-use benefits of a class afforded the rest of the 
            ///  software are not compromised.
            /// <param name="keys">Keys indicate the way various keys, i.e. Column and Row, 
            /// or QWERTY keys, map to bytes in the array.</param>
            /// <returns>byte array comprised of key mapping, configuration, and emit boot key information</returns>
            public byte[] ConstructDesiredKeyMap(AgilentFrontPanelKey[] keys)
            {
                int byteIndex,row,col,columnValue;
                const int sizeOfOneKeyRecord = 3;  //1 + 1 + 1, the flags followed by the 2 value bytes.
                AgilentFrontPanelKey AKey;
                // The first 3 bytes are the configuration flags followed by the two rpg bytes,
                // then one record for each of the 10 x 8 key positions.
                byte[] desiredKeyMapNbytes = new byte[3 + 10 * 8 * sizeOfOneKeyRecord];
                byteIndex = 0;
                desiredKeyMapNbytes[byteIndex++] = 0;
                desiredKeyMapNbytes[byteIndex++] = 0;
                desiredKeyMapNbytes[byteIndex++] = 0;

                // Each property read below re-queries the document, and a missing element throws,
                // so every one of these flags must exist in the file.
                if (MinimizePowerAtStart)
                    {
                    desiredKeyMapNbytes[0] |= (0x1);
                    }
                if (SendRpgViaDataIO)
                    {
                    desiredKeyMapNbytes[0] |= (0x2);
                    }
                if (SendRpgViaMouse)
                    {
                    desiredKeyMapNbytes[0] |= (0x4);		// Specify the Rpg sent as a mouse wheel roll when needed
                    desiredKeyMapNbytes[1] = (byte)(RpgViaMouseRightShift);
                    }
                // When both mouse and keyboard are enabled, byte 1 is overwritten with the
                // clockwise keyboard key, because this block runs after the mouse block.
                if (SendRpgViaKeyboard)
                    {
                    desiredKeyMapNbytes[0] |= (0x8);		// Specify the Rpg sent as key presses when needed
                    desiredKeyMapNbytes[1] = (byte)(RpgViaKeyboardClockwiseKey);
                    desiredKeyMapNbytes[2] = (byte)(RpgViaKeyboardCounterclockwiseKey);
                    }
                if (RpgInterruptsOnlyOnINT0)
                    {
                    desiredKeyMapNbytes[0] |= (0x10);
                    }

                // Read once: each property read re-queries the document.
                int numberOfColumns = NumberOfColumns;
                for (row = 0; row < 10; ++row)
                    {
                    for (col = 0; col < 8; ++col)
                        {
                        // Maps the fixed 10 by 8 grid onto the key array using the configured
                        // column count; with 6 columns, row 1 col 2 gives 2 + 6 = 8.
                        columnValue = col + (row * numberOfColumns); // where r and c counts from zero
                        // Positions past the configured keys or columns get an empty record of
                        // type 0 holding their own row and column.
                        if (columnValue >= keys.Length || col >= numberOfColumns)
                            {
                            desiredKeyMapNbytes[byteIndex++] = 0;
                            desiredKeyMapNbytes[byteIndex++] = (byte)row;
                            desiredKeyMapNbytes[byteIndex++] = (byte)col;      // ISR will drop the -1 low word to here for no key)
                            continue;
                            }

                        AKey = keys[ columnValue ];
                        // A configured position with no key gets the same empty record.
                        if (AKey == null)
                            {
                            desiredKeyMapNbytes[byteIndex++] = 0;
                            desiredKeyMapNbytes[byteIndex++] = (byte)row;
                            desiredKeyMapNbytes[byteIndex++] = (byte)col;      // ISR will drop the -1 low word to here for no key)
                            continue;
                            }

                        if (AKey.IsQwertyKey)
                            {
                            QwertyKey oQwertyKey = (QwertyKey)AKey;
                            desiredKeyMapNbytes[byteIndex++] = (byte)AgilentFrontPanelKey.KeyTypes.Qwerty;
                            // The casts keep only the low byte, so HidModifier or HidKeyCode above
                            // 255 are truncated without error.
                            desiredKeyMapNbytes[byteIndex++] = (byte)oQwertyKey.HidModifier;
                            desiredKeyMapNbytes[byteIndex++] = (byte)oQwertyKey.HidKeyCode;
                            }
                        else if (AKey.IsRowColumnKey)
                            {
                            desiredKeyMapNbytes[byteIndex++] = (byte)AgilentFrontPanelKey.KeyTypes.RowColumn;
                            // Row and column keys send their own grid position rather than any
                            // mapping; the mapSpecs stay in software.
                            desiredKeyMapNbytes[byteIndex++] = (byte)row;             // row
                            desiredKeyMapNbytes[byteIndex++] = (byte)col;             // col
                            }
                        else if( AKey.IsVolumeKey )
                            {
                            VolumeKey oVol = ( VolumeKey ) AKey;
                            desiredKeyMapNbytes[byteIndex++] = (byte)AgilentFrontPanelKey.KeyTypes.Volume;
                            desiredKeyMapNbytes[byteIndex++] = (byte)oVol.LeastSignificantByte;
                            desiredKeyMapNbytes[byteIndex++] = (byte)oVol.MostSignificantByte;
                            }
                         else if (AKey.IsUniqueKey )
                            {
                            UniqueKey oUnique = (UniqueKey) AKey;
                            desiredKeyMapNbytes[byteIndex++] = (byte)AgilentFrontPanelKey.KeyTypes.Unique;
                            desiredKeyMapNbytes[byteIndex++] = (byte)oUnique.LeastSignificantByte;
                            desiredKeyMapNbytes[byteIndex++] = (byte)oUnique.MostSignificantByte;
                            }
                        else    // No key, or unknown key type,
                            {
                            desiredKeyMapNbytes[byteIndex++] = 0;
                            desiredKeyMapNbytes[byteIndex++] = (byte)row;             // row
                            desiredKeyMapNbytes[byteIndex++] = (byte)col;             // col
                            }

                        // We don't have great control over what byte values can be returned by 
                        // the physical keys  since we're using a mux. Therefore the table in key maps these
                        // to verify.  But, when sending a valid key before the scope program has launched,
                        // we will want to be able to launch the scope program via this key.  And, in this way
                        // the key then becomes "virtual."  So, we send the keycode stored in the desired key map
                        // and we set the 0x80 bit which indicates we want this key to launch the scope program
                        // if the scope program is NOT yet running when this key is pressed.
                        // We expect the interrupted bytes from the microcontroller to be in the first byte that we
                        // return.  we dont have to worry about the other two bytes for this purpose.
                        if (AKey.EmitBootKeyIfBooting)
                            {
                            // ORs the boot bit into the type byte of the record just written,
                            // byteIndex minus 3 because each record is exactly 3 bytes.
                            desiredKeyMapNbytes[byteIndex - 3] |= (byte)AgilentFrontPanelKey.KeyCode.Boot; //note this is byteIndex-3 because we want to index at the 1st of 3 bytes just written
                            }
                        }
                    }

                return desiredKeyMapNbytes;
            }

            #region XML Validation

            /// <summary>
            /// Method that is called externally by functions that open up the XML config file
            /// Validates an XML document
            /// </summary>
            /// <returns>Returns true on success, false on failure</returns>
            public bool ValidateXmlFile()
                {
                // Reset so a second call reports only on its own pass; the error string is not
                // reset.
                SuccessValidatingXmlFile = true;

                var readerSettings = new System.Xml.XmlReaderSettings();
                readerSettings.Schemas = new XmlSchemaSet();
                // A null target namespace takes the namespace declared in the schema file itself.
                using( var schemaReader = new System.Xml.XmlTextReader( m_xmlSchemaFile ) )
                    {
                    readerSettings.Schemas.Add(null, schemaReader);
                    }

                var reader = new System.Xml.XmlTextReader(m_xmlConfigFile);
                reader.WhitespaceHandling = WhitespaceHandling.None;
                // With no resolver, the text reader fetches no external DTDs or entities while
                // validating.
                reader.XmlResolver = null;
                var settings = new System.Xml.XmlReaderSettings();

                settings.Schemas = readerSettings.Schemas;
                settings.ValidationType = ValidationType.Schema;


                settings.ValidationEventHandler += new ValidationEventHandler( ValidationEventHandle );
                System.Xml.XmlReader xmlRdr = System.Xml.XmlReader.Create( reader, settings );
                try
                    {
                    // Reading to the end drives validation; each schema problem raises the
                    // handler, not an exception.
                    while( xmlRdr.Read( ) )
                        {
                        }
                    Log( 2, "Validation finished" );
                    }
                catch( System.Xml.XmlException e )
                    {
                    // A well-formedness error ends reading early but does not change the result,
                    // so this path can still return true if no validation event fired before it.
                    Log( 1, e.Message );
                    }
                finally
                    {
                    if( xmlRdr != null )
                        {
                        xmlRdr.Close( );
                        }
                    if( reader != null )
                        {
                        reader.Close( );
                        }
                    }
                return SuccessValidatingXmlFile;
                }

            #endregion
        }
    }
