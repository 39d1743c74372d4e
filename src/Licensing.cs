/*
 * Declares event identifiers, split into a framework range up to MaxCdfId and an application range
 * from 8000, and event entry categories.
 */
using System.Diagnostics;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Agilent.Cdf.Api
{
#region "Enums"
    internal enum EventId
    {
        Unspecified               = 0,
        UnexpectedException       = 1,
        RecoverableException      = 2,
        Alert                     = 3,
        Diagnostic                = 4,
        ClientRemoval             = 5,
        RemotingError             = 6,
        MsdeOpenError             = 7,
        LicenseInstalled          = 8,
        Sanitization              = 9,
        CompactLicensing          = 10, // used for all compact licensing events 
        /// <summary>
        /// Shares 10 with CompactLicensing, so converting 10 back to a name may yield either
        /// member.
        /// </summary>
        MaxCdfId                  = 10, // must be last CDF entry
        MinApplicationId          = 8000
    };
#endregion

#region "Enums"
    /// <summary>
    /// Inside this namespace this type hides System.Diagnostics.EventLogEntryType; its nonzero
    /// values match that type's.
    /// </summary>
    internal enum EventLogEntryType
    {
        None                      = 0,
        Error                     = 1,
        Warning                   = 2,
        Information               = 4,
        SuccessAudit              = 8,
        FailureAudit              = 16
    };
#endregion

} // end namespace Agilent.Cdf.Api
