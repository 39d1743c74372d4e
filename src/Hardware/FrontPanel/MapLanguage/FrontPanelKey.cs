/*
 * Describes one front-panel key for display: its position, type, HID modifier and key code in the
 * first key map, and its key code and KeyFact in the second. Derived properties format codes as
 * hex, name modifier combinations and flag keys whose codes differ between the two maps.
 */
using System;
using System.Linq;
using System.Text;

namespace Agilent.Cdf.Api.Hardware.FrontPanel.MapLanguage
{
    public class FrontPanelKey
    {
        public string Label { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
        public int Index { get; set; }
        public int KeyType { get; set; }
        public int HidModifier { get; set; }
        public int HidKeyCode { get; set; }
        public string HidKeyCodeHex { get { return string.Format("0x{0:X2}", this.HidKeyCode); } }
        public int HidKeyCodeSecondKeyMap { get; set; }
        public string HidKeyCodeHexSecondKeyMap { get { return string.Format("0x{0:X2}", this.HidKeyCodeSecondKeyMap); } }
        public KeyFact KeyFact { get; set; }
        public KeyFact KeyFactSecondKeyMap { get; set; }
        public bool InvalidInSecondKeyMap { get; set; }
        /// <summary>
        /// Returns "DIFF" only when both KeyFacts are set and the two HID codes differ; otherwise
        /// empty.
        /// </summary>
        public string Different 
        { 
			get
	        {
				if (KeyFactSecondKeyMap == null || KeyFact == null)
				{
					return string.Empty;
				}

                if (HidKeyCode != HidKeyCodeSecondKeyMap)
		        {
			        return "DIFF";
		        }

		        return string.Empty;
	        }
        }

        public int ScanCode { get; set; }
        public string KeyComment { get; set; }

        /// <summary>
        /// Names the bit values 1 CTRL, 2 SHIFT and 4 ALT, plus the combinations 3 and 5; any other
        /// value, such as 6, gives "???".
        /// </summary>
        public string HidModifierString
        {
            get
            {
                switch (this.HidModifier)
                {
                    case 0: return string.Empty; 
                    case 1: return "CTRL"; 
                    case 2: return "SHIFT"; 
                    case 4: return "ALT"; 
                    case 5: return "CTRL+ALT"; 
                    case 3: return "CTRL+SHIFT";
                    default: return "???";
                }
            }
        }

        /// <summary>
        /// Space-separated fields in a fixed order, with a trailing space; the hex code prints as
        /// in 0x2D.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0} ", this.Index);
            sb.AppendFormat("{0} ", this.Row);
            sb.AppendFormat("{0} ", this.Column);
            sb.AppendFormat("{0} ", this.Label);
            sb.AppendFormat("{0} ", this.KeyType);
            sb.AppendFormat("{0} ", this.HidModifier);
            sb.AppendFormat("{0} ", this.HidModifierString);
            sb.AppendFormat("{0} ", this.HidKeyCode);
            sb.AppendFormat("{0} ", this.HidKeyCodeHex);
            sb.AppendFormat("{0} ", this.ScanCode);
            return sb.ToString();
        }
    }
}
