namespace Agilent.Cdf.Api.Hardware.FrontPanel
    {
    /// <summary>
    /// This class holds info from the xml config file about each manufactured instrument's hubs.
    /// The numbers we save help us determine which hub is actually connected to the
    /// front panel hardware
    /// </summary>
    public class HubSpec
        {
        #region members
        /// <summary>
        /// Hardware manufacturer identifier
        /// </summary>
        private int m_idVendor;
        /// <summary>
        /// Hardware product identifier
        /// </summary>
        private int m_idProduct;
        /// <summary>
        /// Hardware port number. 
        /// </summary>
        private int m_portNumberAttachedToFrontPanelProcessor;
        #endregion

        /// <summary>
        /// Gets and sets id vendor member
        /// </summary>
        public int IdVendor
            {
            get { return m_idVendor; }
            set { m_idVendor = value; }
            }
        /// <summary>
        /// Gets and sets id product member
        /// </summary>
        public int IdProduct
            {
            get { return m_idProduct; }
            set { m_idProduct = value; }
            }
        /// <summary>
        /// Gets and sets port number member
        /// </summary>
        public int PortNumberAttachedToFrontPanelProcessor
            {
            get { return m_portNumberAttachedToFrontPanelProcessor; }
            set { m_portNumberAttachedToFrontPanelProcessor = value; }
            }
        }
    }
