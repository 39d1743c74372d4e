/*
 * A plain holder for one mapping created by RowColumnKey.AddMapping. The setters store values
 * without any checks.
 */
namespace Agilent.Cdf.Api.Hardware.FrontPanel
{
    public class RowColumnKeyMap
    {
        /// <summary>
        /// AddMapping callers pass -1 here when no modifier applies, so this is an int rather than
        /// a byte.
        /// </summary>
        private int m_VirtualModifier;
        private byte m_VirtualKeyCode;
        private byte m_scanCode;
        /// <summary>
        /// May be null, because AddMapping passes whatever it is given.
        /// </summary>
        private string m_ApplicationSet;

        public int VirtualModifier
        {
            get
            {
                return m_VirtualModifier;
            }
            set
            {
                m_VirtualModifier = value;
            }
        }


        public byte VirtualKeyCode
        {
            get
            {
                return m_VirtualKeyCode;
            }
            set
            {
                m_VirtualKeyCode = value;
            }
        }

        public byte ScanCode
        {
            get
            {
                return m_scanCode;
            }
            set
            {
                m_scanCode = value;
            }
        }

        public string ApplicationSet
        {
            get
            {
                return m_ApplicationSet;
            }
            set
            {
                m_ApplicationSet = value;
            }
        }
    }     // End class RowColumnKeyMap
}
