/*
 * A front-panel key that adds a HID modifier byte and a HID keycode to the base key. Both are held
 * as ints that the setters keep within 0 to 0xFF, and validation builds on the base key's checks.
 */
using System;

namespace Agilent.Cdf.Api.Hardware.FrontPanel
{
    public class QwertyKey : AgilentFrontPanelKey
    {
        /// <summary>
        /// Maximum normal value for HID Modifier byte.
        /// </summary>
        public const int MaxHidModifier = 0xFF;
        /// <summary>
        /// Minimum normal value for HID Modifier byte.
        /// </summary>
        public const int MinHidModifier = 0x00;
        /// <summary>
        /// Maximum normal value for HID Keycode byte.
        /// </summary>
        public const int MaxHidKeyCode = 0xFF;
        /// <summary>
        /// Minimum normal value for HID Keycode byte.
        /// </summary>
        public const int MinHidKeyCode = 0x00;

        /// <summary>
        /// Both default to 0, which is in range.
        /// </summary>
        private int m_hidModifier;
        private int m_hidKeycode;

        public QwertyKey()
        {
        }

        public int HidKeyCode
        {
            get
            {
                return m_hidKeycode;
            }
            set
            {
                // An out-of-range value such as -1 or 256 throws and leaves the old keycode in
                // place.
                if ((value < 0) || (value > 0xFF))
                {
                    throw new System.ArgumentOutOfRangeException( "value", "Invalid HID keycode" );
                }
                m_hidKeycode = value;
            }
        }

        public int HidModifier
        {
            get
            {
                return m_hidModifier;
            }
            set
            {
                // Same limits as the keycode: an out-of-range value throws and the old modifier is
                // kept.
                if ((value < 0) || (value > 0xFF))
                {
                    throw new System.ArgumentOutOfRangeException( "value", "Invalid HID modifier" );
                }
                m_hidModifier = value;
            }
        }

        /// <summary>
        /// Checks the base first. The fields can only be set through the range-checked setters, so
        /// the range checks here always pass and the result equals the base result.
        /// </summary>
        public override bool IsValid()
        {
            if (base.IsValid() == false)
            {
                return false;
            }
            if (m_hidKeycode < 0x00)
            {
                return false;
            }
            if (m_hidKeycode > 0xFF)
            {
                return false;
            }
            if (m_hidModifier < 0x00)
            {
                return false;
            }
            if (m_hidModifier > 0xFF)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the base reason if there is one. Otherwise it returns null, or the message from
        /// the last failing check, because later checks overwrite result.
        /// </summary>
        public override string InvalidReason()
        {
            String result = null;

            result = base.InvalidReason();
            if (result != null)
            {
                return result;
            }
            if (m_hidKeycode < 0x00)
            {
                result = "HID KeyCode is too small";
            }
            if (m_hidKeycode > 0xFF)
            {
                result = "HID KeyCode is too large";
            }
            if (m_hidModifier < 0x00)
            {
                result = "HID modifier is too small";
            }
            if (m_hidModifier > 0xFF)
            {
                result = "HID modifier is too large";
            }
            return result;
        }
    }     // End class QwertyKey
}
