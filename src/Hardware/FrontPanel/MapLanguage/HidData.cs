using System.Text;

namespace Agilent.Cdf.Api.Hardware.FrontPanel.MapLanguage
{
    /// <summary>
    /// Contains HID data
    /// </summary>
    public class HidData
    {
        /// <summary>
        /// Gets or sets the hid key code.
        /// </summary>
        /// <value>The hid key code.</value>
        public int HidKeyCode { get; set; }

        /// <summary>
        /// Gets or sets the comment.
        /// </summary>
        /// <value>
        /// The comment.
        /// </value>
        public string Comment { get; set; }

        /// <summary>
        /// Gets or sets the scan code.
        /// </summary>
        /// <value>The scan code.</value>
        public int ScanCode { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Each field is padded to a fixed width, so lines of a dumped table line up in
            // columns; for example HID 4, scan code 30 and comment "a" gives "004 030 [a] ".
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0:d3} ", HidKeyCode);
            sb.AppendFormat("{0:d3} ", ScanCode);
            // The comment is bracketed so that empty or spaced text stays visible, and a trailing
            // space is always left in.
            sb.AppendFormat("[{0}] ", Comment);
            return sb.ToString();
        }
    }
}
