using System;

namespace Agilent.Cdf.Api.Hardware.FrontPanel
{
    /// <summary>
    /// A key position on a grid of rows 0 to 9 and columns 0 to 7. The Is...Key properties test the
    /// runtime type name, so subclasses are told apart by name, not by an override.
    /// </summary>
    public class AgilentFrontPanelKey
    {
        public AgilentFrontPanelKey()
        {
        }

        /// <summary>The key map record type of each kind of key, valued as KeyType.</summary>
        public enum KeyTypes
        {
            Qwerty      = KeyType.Qwerty,
            RowColumn   = KeyType.RowColumn,
            Volume      = KeyType.Volume,
            Unique      = KeyType.Unique,
        }

        /// <summary>Bits ORed into a key map record's type byte.</summary>
        public enum KeyCode
        {
            /// <summary>The key launches the instrument program when pressed while booting.</summary>
            Boot        = 0x80,
        }

        /// <summary>get/set: this Property will get/set the System.Windows.Forms.Button Object</summary>
        public object Button
        {
            get { return m_button; }
            set { m_button = value; }
        }

        /// <summary>get/set: this Property will get/set the Button Row Number/Location</summary>
        public int Row
        {
            get { return m_row; }
            // Out-of-range rows throw here, but the field starts at 0, which is in range, so
            // IsValid only fails if MinRow changes.
            set
            {
                if ((value < MinRow) || (value > MaxRow))
                    throw new ArgumentOutOfRangeException("value", "Row is invalid.");

                m_row = value;
            }
        }

        /// <summary>get/set: this Property will get/set the Button Column Number/Location</summary>
        public int Column
        {
            get
            {
                return m_column;
            }
            set
            {
                if ((value < MinColumn) || (value > MaxColumn))
                    throw new ArgumentOutOfRangeException("value", "Column is invalid.");

                m_column = value;
            }
        }

        /// <summary>get/set: this Property will get/set the Button Label/Text</summary>
        public string ButtonLabel
        {
            get { return m_buttonLabel; }
            set { m_buttonLabel = value; }
        }

        /// <summary>get/set: this Property will get/set the Button Short Label/Text for SMALL forms</summary>
        public string ButtonForm
        {
            get { return m_buttonForm; }
            set { m_buttonForm = value; }
        }

        /// <summary>Get/Set: this Property will Get/Set if to emit the pressed key over remote interfaces if booting</summary>
        public bool EmitBootKeyIfBooting
        {
            get { return m_EmitBootKeyIfBooting; }
            set { m_EmitBootKeyIfBooting =value; }
        }

        /// <summary>get: this Property returns TRUE if this key is a Qwerty key</summary>
        public bool IsQwertyKey
        {
            get
            {
                // Matching uses the full type name, namespace included, so any type whose name
                // contains "QwertyKey" counts, including one that merely extends the word.
                Type t = this.GetType();

                // buttons with text labels are qwerty buttons
                if (t.ToString().IndexOf("QwertyKey", StringComparison.Ordinal) >= 0)
                    return true;

                return false;
            }
        }
        /// <summary>get: this Property returns TRUE if this key is a Row/Column key</summary>
        public bool IsRowColumnKey
        {
            get
            {
                Type t = this.GetType();

                // buttons for non-row/column layout will return false
                if (t.ToString().IndexOf("RowColumnKey", StringComparison.Ordinal) >= 0)
                    return true;

                return false;
            }
        }

        public bool IsVolumeKey 
        {
            get 
            {
                Type t = this.GetType();

                // Substring match: a type named, for example, "XVolumeKeyY" also reports true.
                if (t.ToString().IndexOf("VolumeKey", StringComparison.Ordinal) >= 0)
                    return true;

                return false;
            }
        }

        /// <summary>get: this Property returns TRUE even if this Key is Unsupported, Error, or Info</summary>
        public bool IsUniqueKey
        {
            get
            {
                Type t = this.GetType();

                if (t.ToString().IndexOf("UniqueKey", StringComparison.Ordinal) >= 0)
                    return true;

                return false;
            }
        }

        /// <summary>This for now will report whether the  row/column is valid</summary>
        public virtual bool IsValid()
        {
            if (m_row < MinRow)
                return false;

            if (m_row > MaxRow)
                return false;

            if (m_column < MinColumn) 
                return false;

            if (m_column > MaxColumn)
                return false;

            return true;
        }

        /// <summary>
        /// Later checks overwrite earlier ones, so with a bad row and a bad column only the column
        /// reason is returned. Null means valid.
        /// </summary>
        public virtual string InvalidReason()
        {
            string retMsg = null;
            if (m_row < MinRow)
                retMsg = "row too small";
            if (m_row > MaxRow) 
                retMsg = "row too large";
            if (m_column < MinColumn) 
                retMsg = "column too small";
            if (m_column > MaxColumn)
                retMsg = "column too large";

            return retMsg;
        }

        #region Private Data
        private const int MinRow = 0;
        private const int MaxRow = 9;
        private const int MinColumn = 0;
        private const int MaxColumn = 7;
        private int m_row;
        private int m_column;
        private bool m_EmitBootKeyIfBooting;
        private string m_buttonLabel;
        private string m_buttonForm;
        private object m_button;
        #endregion
    }
}
