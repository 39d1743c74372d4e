/*
 * Creates a named mutex whose access rules give full control to the Everyone group, so processes
 * running under other accounts can open it. The two-argument overload discards whether the mutex
 * was newly created.
 */
using System.Threading;

using System.Security.AccessControl;
using System.Security.Principal;

namespace Agilent.Cdf.Api.Portability
{
    static class AgilentMutex
    {
        public static Mutex
        Create( bool initiallyOwned,
                string name )
        {
            bool createdNew;
            return Create( initiallyOwned, name, out createdNew );
        }

        public static Mutex
        Create( bool initiallyOwned,
                string name,
                out bool createdNew )
        {
            //First of all, let's create a SID for the Everyone group
            SecurityIdentifier sid = new SecurityIdentifier( WellKnownSidType.WorldSid, null );
            IdentityReference identity = sid.Translate( typeof( NTAccount ) );
            MutexAccessRule rule = new MutexAccessRule( identity, MutexRights.FullControl, AccessControlType.Allow );

            MutexSecurity security = new MutexSecurity();

            security.AddAccessRule( rule );

            // createdNew is false when a mutex with this name already exists. In that case the
            // security passed here does not replace the existing rules, and initiallyOwned does
            // not give ownership.
            Mutex result = new Mutex( initiallyOwned, name, out createdNew, security );

            return result;
        }
    }
}
