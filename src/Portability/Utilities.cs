/*
 * Small helpers: an ArgumentOutOfRangeException factory, the running program's name, and two
 * platform checks that return false.
 */
using System;

namespace Agilent.Cdf.Api.Portability
{
    static class Utilities
    {
        public static System.ArgumentOutOfRangeException
        CreateArgumentOutOfRangeException( string  paramName,
                                           Object actualValue,
                                           string  message )
        {
            return new System.ArgumentOutOfRangeException( paramName,
                                                           actualValue,
                                                           message );
        }

        internal static string
        GetProcessName()
        {
            // Takes the program path from the first command-line argument and strips the extension
            // twice; for example, tool.vshost.exe gives tool.
            string fullname = System.IO.Path.GetFileNameWithoutExtension( System.Environment.GetCommandLineArgs()[ 0 ] );
            string process = System.IO.Path.GetFileNameWithoutExtension( fullname );
            return process;
        }
		
        /// <summary>
        /// Hard-coded to return false, as IsP500 below also is.
        /// </summary>
        internal static bool
        IsEmulator()
        {
            return false;
        }
		
        internal static bool
        IsP500()
        {
            return false;
        }
    }
}
