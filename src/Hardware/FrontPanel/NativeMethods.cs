/*
 * P/Invoke declarations for the native front panel USB library. DllRegister receives the managed
 * creation callback. The Get/SetLastFPanelUsbError pair exchanges an error message and stack
 * trace.
 */
using System;
using System.Runtime.InteropServices;

namespace Agilent.Cdf.Api.Hardware.FrontPanel
{
	internal class NativeMethods
	{
		public const string InteropDll = "AgilentFrontPanelUsb.dll";

		[DllImport(InteropDll, SetLastError = true)]
		internal static extern void DllRegister(IntPtr pVoidFunction);

		[DllImport(InteropDll, SetLastError = true)]
		internal static extern void DllRPGEventCallback( int handle, int numberBytes, byte[] data);


		[DllImport(InteropDll)]
		internal static extern int GetLastFPanelUsbError(out IntPtr message, out IntPtr stackTrace);

		/// <summary>
		/// Both strings are marshaled as wide (UTF-16) strings.
		/// </summary>
		[DllImport(InteropDll)]
		public static extern void SetLastFPanelUsbError(HResult hResult, [MarshalAs(UnmanagedType.LPWStr)] string message, [MarshalAs(UnmanagedType.LPWStr)] string stackTrace);
	}
}
