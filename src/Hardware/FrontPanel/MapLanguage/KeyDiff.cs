namespace Agilent.Cdf.Api.Hardware.FrontPanel.MapLanguage
{
    /// <summary>
    /// Key Diff
    /// </summary>
    public class KeyDiff
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="KeyDiff"/> class.
        /// </summary>
        public KeyDiff()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyDiff"/> class.
        /// </summary>
        /// <param name="keyInfoUS">The key info US.</param>
        /// <param name="keyInfo2">The key info2.</param>
        public KeyDiff(KeyFact keyInfoUS, KeyFact keyInfo2)
        {
            // The HID and scan codes are taken from the US entry only; from the second key only
            // its virtual key and name are kept.
            this.HidCode = keyInfoUS.HidCode;
            this.ScanCode = keyInfoUS.ScanCode;
            this.VirtualKeyUS = keyInfoUS.VirtualKey;
            this.KeyNameUS = keyInfoUS.KeyName;
            this.VirtualKey2 = keyInfo2.VirtualKey;
            this.KeyName2 = keyInfo2.KeyName;
        }

        /// <summary>
        /// Gets or sets the hid code.
        /// </summary>
        /// <value>
        /// The hid code.
        /// </value>
        public int HidCode { get; set; }

        /// <summary>
        /// Gets or sets the scan code.
        /// </summary>
        /// <value>
        /// The scan code.
        /// </value>
        public int ScanCode { get; set; }

        /// <summary>
        /// Gets or sets the virtual key US.
        /// </summary>
        /// <value>
        /// The virtual key US.
        /// </value>
        public int VirtualKeyUS { get; set; }

        /// <summary>
        /// Gets or sets the name of the key US.
        /// </summary>
        /// <value>
        /// The name of the key US.
        /// </value>
        public string KeyNameUS { get; set; }

        /// <summary>
        /// Gets or sets the virtual key2.
        /// </summary>
        /// <value>
        /// The virtual key2.
        /// </value>
        public int VirtualKey2 { get; set; }

        /// <summary>
        /// Gets or sets the name of the key2.
        /// </summary>
        /// <value>
        /// The name of the key2.
        /// </value>
        public string KeyName2 { get; set; }
    }
}
