/*
 * A front-panel key holding a growing list of RowColumnKeyMap entries, each pairing key codes with
 * an application set. IsMapped is a flag callers set independently of that list.
 */
using System;
using System.Collections.Generic;

namespace Agilent.Cdf.Api.Hardware.FrontPanel
{
    public class RowColumnKey : AgilentFrontPanelKey
    {
        private bool m_mapped;

        List<RowColumnKeyMap> mappings = new List<RowColumnKeyMap>();

        public RowColumnKey()
        {
        }

        public bool IsMapped
        {
            get
            {
                return m_mapped;
            }
            set
            {
                m_mapped = value;
            }
        }

        /// <summary>
        /// Indexes past the end return null, but a negative index reaches the list indexer and
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public RowColumnKeyMap GetMapping( int index )
        {
            if (index >= mappings.Count)
            {
                return null;
            }
            return mappings[ index ];
        }

        public int NumberOfMappings
        {
            get
            {
                return mappings.Count;
            }
        }

        /// <summary>
        /// Each call appends a new entry, keeping duplicates, and stores the values without checks.
        /// </summary>
        public void AddMapping( int virtualModifier, // -1 for not used/not set
                                 Byte virtualKeyCode,
                                Byte scanCode,
                                string applicationSet // Null string (or empty string?) OK here

                                )
        {
            RowColumnKeyMap rcMap = new RowColumnKeyMap();

            rcMap.VirtualModifier = virtualModifier;
            rcMap.VirtualKeyCode = virtualKeyCode;
            rcMap.ScanCode = scanCode;
            rcMap.ApplicationSet = applicationSet;

            mappings.Add( rcMap );
        }

        /// <summary>
        /// Adds no checks of its own.
        /// </summary>
        public override bool IsValid()
        {
            return base.IsValid();
        }

        public override string InvalidReason()
        {
            return base.InvalidReason();
        }

    }     // End class RowColumnKey
}
