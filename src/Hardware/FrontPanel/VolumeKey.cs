/*
 * A key carrying two bytes, exposed as least and most significant, which are stored and returned
 * unchanged with no checks beyond the base key's.
 */
namespace Agilent.Cdf.Api.Hardware.FrontPanel
{
    public class VolumeKey : AgilentFrontPanelKey
    {
        private byte m_LSB;
        private byte m_MSB;

        public byte LeastSignificantByte
        {
            get
            {
                return m_LSB;
            }
            set
            {
                m_LSB = value;
            }
        }

        public byte MostSignificantByte
        {
            get
            {
                return m_MSB;
            }
            set
            {
                m_MSB = value;
            }
        }
    }     // End class VolumeKey
}
