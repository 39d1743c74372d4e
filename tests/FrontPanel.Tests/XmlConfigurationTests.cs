/*
 * Checks the front panel XML reader against the configuration and schema files copied beside the
 * test binaries, and checks opening the panel device. The shipped-file tests read the real
 * configuration as is. The changed-file helpers copy it to a temporary file with one text
 * replacement, so each case varies a single element while the rest stays valid. The key map test
 * traces byte records back to the keys read by the same reader. The last test relies on a process
 * setting that makes a panel answer only after a hub reset.
 */
using System;
using System.IO;
using System.Linq;
using Agilent.Cdf.Api.Hardware.FrontPanel;
using Xunit;

namespace FrontPanel.Tests
{
    public class XmlConfigurationTests
    {
        /// <summary>
        /// Both paths are resolved against the test output directory, so the XML and XSD must be
        /// deployed next to the test assembly.
        /// </summary>
        internal static readonly string ConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FrontPanelTranslationFile1.xml");
        internal static readonly string SchemaFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XMLFrontPanelSchema1.xsd");

        internal static FrontPanelXmlReader Shipped()
        {
            return new FrontPanelXmlReader(ConfigFile, SchemaFile);
        }

        /// <summary>A copy of the shipped configuration with one piece of text replaced.</summary>
        internal static string ChangedFile(string from, string to)
        {
            string text = File.ReadAllText(ConfigFile);
            // Failing here when the text is absent keeps a test from passing against an unaltered
            // copy because a replacement silently matched nothing.
            Assert.Contains(from, text);
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text.Replace(from, to));
            return file;
        }

        static FrontPanelXmlReader Changed(string from, string to)
        {
            return new FrontPanelXmlReader(ChangedFile(from, to), SchemaFile);
        }

        [Fact]
        public void ValidatesAgainstTheSchema()
        {
            Assert.True(Shipped().ValidateXmlFile());
            // Row 12 lies outside what the schema accepts, and dropping the Columns element leaves
            // a required value missing, so both copies must fail validation.
            Assert.False(Changed("<row>3</row>", "<row>12</row>").ValidateXmlFile());
            Assert.False(Changed("<Columns>8</Columns>", "").ValidateXmlFile());
        }

        [Fact]
        public void ReadsTheKeysOfEachType()
        {
            FrontPanelXmlReader reader = Shipped();
            Assert.Equal(10, reader.NumberOfRows);
            Assert.Equal(8, reader.NumberOfColumns);
            // The array has one slot per row and column position, 10 × 8 = 80, indexed row * 8 +
            // column, so keys[8] is row 1, column 0.
            AgilentFrontPanelKey[] keys = reader.GetKeys();
            Assert.Equal(80, keys.Length);

            QwertyKey y = Assert.IsType<QwertyKey>(keys[0]);
            Assert.Equal(0x1C, y.HidKeyCode);
            Assert.Equal("Y", y.ButtonLabel);
            RowColumnKey run = Assert.IsType<RowColumnKey>(keys[8]);
            Assert.True(run.IsMapped);
            Assert.Equal(2, run.NumberOfMappings);
            Assert.Equal("RowColumnKey Analyzer Applications", run.GetMapping(1).ApplicationSet);
            Assert.Equal(57, run.GetMapping(1).ScanCode);
            Assert.Equal(233, Assert.IsType<VolumeKey>(keys[16]).LeastSignificantByte);
            Assert.Equal(16, Assert.IsType<UniqueKey>(keys[24]).MostSignificantByte);
            QwertyKey launch = Assert.IsType<QwertyKey>(keys[25]);
            Assert.True(launch.EmitBootKeyIfBooting);
            Assert.Equal("launch", launch.ButtonForm);
            // The last position has no key in the file, and its slot stays null rather than
            // holding a default key.
            Assert.Null(keys[79]);
        }

        [Fact]
        public void ReadsHubsApplicationSetsAndSettings()
        {
            FrontPanelXmlReader reader = Shipped();
            HubSpec hub = Assert.Single(reader.GetHubSpecs());
            Assert.Equal(new[] { 0x0424, 0x2514, 2 }, new[] { hub.IdVendor, hub.IdProduct, hub.PortNumberAttachedToFrontPanelProcessor });

            Assert.Equal(new[] { "ScopeApp", "WaveformViewer", "SignalAnalyzer" },
                         reader.RowColumnKeyApplicationSets().SelectMany(set => set.ApplicationNames));
            Assert.Equal("notepad", Assert.Single(reader.RpgAsKeyApplicationSets()).ApplicationName(0));
            Assert.Equal(2, Assert.Single(reader.RpgAsMouseWheelApplicationSets()).NumberOfApplications);
            Assert.Equal(0, Assert.Single(reader.RpgAsNoOperationApplicationSets()).NumberOfApplications);
            // The same element, written with a namespace prefix, must still yield the application
            // name, so the reader cannot depend on the unprefixed form.
            FrontPanelXmlReader prefixed = Changed("<applicationName>notepad</applicationName>",
                "<mstns:applicationName xmlns:mstns=\"urn:fp\">notepad</mstns:applicationName>");
            Assert.Equal("notepad", Assert.Single(prefixed.RpgAsKeyApplicationSets()).ApplicationName(0));

            Assert.Equal(0, reader.LoggingLevel);
            Assert.Equal(1.5, reader.RpgMultiplier);
            Assert.Equal(new[] { 39, 0, 77, 37, 0, 75 },
                         new[] { reader.RpgClockwiseKeyCode, reader.RpgClockwiseModifier, reader.RpgClockwiseScanCode,
                                 reader.RpgCounterclockwiseKeyCode, reader.RpgCounterclockwiseModifier, reader.RpgCounterclockwiseScanCode });
            Assert.True(reader.RpgDigitallyFilter);
            Assert.Equal(5, reader.BootHidModifier);
            Assert.Equal(69, reader.BootHidKeyCode);
        }

        [Fact]
        public void AMissingElementThrows()
        {
            // The missing element must surface as an ArgumentException when the value is read,
            // which is why the access sits inside the lambda rather than at construction.
            Assert.Throws<ArgumentException>(() => Changed("<LoggingLevel>0</LoggingLevel>", "").LoggingLevel);
            // An array of 80 null keys is enough here, because the missing RPG setting must throw
            // before any key is used.
            Assert.Throws<ArgumentException>(() => Changed("<SendRpgViaMouse>true</SendRpgViaMouse>", "")
                                                   .ConstructDesiredKeyMap(new AgilentFrontPanelKey[80]));
        }

        [Fact]
        public void ConstructsTheDesiredKeyMap()
        {
            FrontPanelXmlReader reader = Shipped();
            byte[] map = reader.ConstructDesiredKeyMap(reader.GetKeys());
            // The map has a 3-byte header followed by one 3-byte record per position, so its
            // length is 3 + 80 × 3 = 243.
            Assert.Equal(243, map.Length);
            // data io, mouse wheel with its right shift, interrupts on INT0 only
            Assert.Equal(new byte[] { 0x16, 2, 0 }, map.Take(3));
            // For example, record(9, 7) starts at 3 + (9 × 8 + 7) × 3 = 240, which is the last
            // record in the map.
            Func<int, int, byte[]> record = (row, col) => map.Skip(3 + (row * 8 + col) * 3).Take(3).ToArray();
            Assert.Equal(new byte[] { 1, 0, 0x1C }, record(0, 0));
            Assert.Equal(new byte[] { 2, 1, 0 }, record(1, 0));
            Assert.Equal(new byte[] { 4, 233, 0 }, record(2, 0));
            Assert.Equal(new byte[] { 3, 1, 16 }, record(3, 0));
            Assert.Equal(new byte[] { 0x81, 5, 69 }, record(3, 1));
            // The empty slot's record holds 0 followed by its own row and column.
            Assert.Equal(new byte[] { 0, 9, 7 }, record(9, 7));

            FrontPanelXmlReader keyboard = Changed("<SendRpgViaKeyboard>false</SendRpgViaKeyboard>",
                                                   "<SendRpgViaKeyboard>true</SendRpgViaKeyboard>");
            // Turning on keyboard delivery for the RPG changes the whole header, not just one
            // flag, as the three asserted bytes show.
            Assert.Equal(new byte[] { 0x1E, 79, 80 }, keyboard.ConstructDesiredKeyMap(keyboard.GetKeys()).Take(3));
        }

        [Fact]
        public void OpeningWithHubResetFindsAPanelThatAnswersOnlyAfterIt()
        {
            int[] ids = { 0x210A };
            // The setting only holds inside this using block, so every open attempt that depends
            // on it must stay within it.
            using (new Settings("FP_STUB_STUCK", "1"))
            {
                using (DataIOInterface io = new DataIOInterface())
                {
                    // Without the hub reset the panel never answers, whether or not the optional
                    // third argument is passed.
                    Assert.False(io.OpenSession(false, ids));
                    Assert.False(io.OpenSession(false, ids, false));
                }
                Assert.Throws<IOException>(() => new FrontPanelObject(ids));
                // Passing true to the constructor is the only path here that reaches the panel.
                Panel.With(() => new FrontPanelObject(ids, true), fp => Assert.True(fp.IsMicrochipFrontPanel));
            }
        }
    }
}
