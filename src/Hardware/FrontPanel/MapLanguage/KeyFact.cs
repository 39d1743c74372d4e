using System;

namespace Agilent.Cdf.Api.Hardware.FrontPanel.MapLanguage
{
    /// <summary>
    /// key facts
    /// </summary>
    public class KeyFact
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="KeyFact"/> class.
        /// </summary>
        public KeyFact()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyFact"/> class.
        /// </summary>
        /// <param name="newHid">The new hid.</param>
        /// <param name="newScanCode">The new scan code.</param>
        /// <param name="newVirtualKey">The new virtual key.</param>
        /// <param name="newKeyName">New name of the key.</param>
        public KeyFact(int newHid, int newScanCode, int newVirtualKey, string newKeyName)
        {
            HidCode = newHid;
            ScanCode = newScanCode;
            VirtualKey = newVirtualKey;
            KeyName = newKeyName;
        }

        /// <summary>
        /// Gets or sets the hid code.
        /// </summary>
        /// <value>The hid code.</value>
        public int HidCode { get; set; }

        /// <summary>
        /// Gets or sets the scan code.
        /// </summary>
        /// <value>The scan code.</value>
        public int ScanCode { get; set; }

        /// <summary>
        /// Gets or sets the virtual key.
        /// </summary>
        /// <value>The virtual key.</value>
        public int VirtualKey { get; set; }

        /// <summary>
        /// Gets or sets the name of the key.
        /// </summary>
        /// <value>The name of the key.</value>
        public string KeyName { get; set; }

        /// <summary>
        /// Gets the  IBM key comment.
        /// </summary>
        /// <value>The IBM key comment.</value>
        public string GetIBMComment{ get { return NativeMethods.HIDs_IBMKeyBoard()[this.HidCode].Comment; } }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Formats as, for example, HID 4 and scan code 30 with VK 65 giving "04 30 [065] [A]".
            return string.Format("{0:d2} {1:d2} [{2:d3}] [{3}]", this.HidCode, this.ScanCode, this.VirtualKey, this.KeyName);
        }
    }
}
