/*
 * Registers a managed entry point with the native front panel USB library and keeps the callback
 * tables that library hands back. RegisterNativeCallbacks turns CreateFPObjects into a function
 * pointer and passes it to DllRegister. When native code later calls that pointer with a
 * NativeCallbacks struct, CreateFPObjects builds an FpUsbObjectWrapper from it and adds it to a
 * static list. Exceptions are caught before they reach native code and are returned as an HResult.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Agilent.Cdf.Api.Hardware.FrontPanel
{
	public class FrontPanelNativeInterop
	{
		#region Callback delegate definitions

		/// <summary>
		/// Managed callback signatures for calls that cross the native boundary; most report their
		/// outcome as an HResult.
		/// </summary>
		internal delegate HResult ByteCallback_delegate(byte value);
		internal delegate HResult Int32RefCallback_delegate(ref int value);
		internal delegate HResult ByteArrayCallback_delegate(int numberBytes, IntPtr data);
		internal delegate HResult ByteArraysCallback_delegate(int numberBytes, IntPtr data, int numberBytesTwo, IntPtr dataTwo);
		internal delegate HResult Int32ArrayCallback_delegate(int numberBytes, IntPtr data);
		internal delegate HResult BoolCallback_delegate(bool value);
		internal delegate HResult BoolGetCallback_delegate(ref bool value);
		internal delegate HResult VoidCallback_delegate(); // must be void
		internal delegate void EventCallback_delegate(int numberBytes, byte[] capabilities);

		//Callbacks to be defined in LXI Support Browser
		[StructLayout( LayoutKind.Sequential )]
		internal struct NativeCallbacks
			{
			//	Create new FPanelInterop UsbCommmand Object
			public Int32 hashFPWrapperObj;
			/// <summary>
			/// Unmanaged function pointers filled in by native code; the struct is sequential, so
			/// field order must match the native layout.
			/// </summary>
			public IntPtr FPanelUsbOpen;
			public IntPtr FPanelUsbClose;
			public IntPtr IsMicrochipFrontPanel;

			//	FPanelInteropCommand Object Callbacks
			public IntPtr GetCapabilities;
			public IntPtr GetFirmwareInformation;
			public IntPtr BeginNormalOperation;
			public IntPtr DisplayOn;
			public IntPtr AudioMute;
			public IntPtr DisplayIntensity;
			public IntPtr BacklightOn;
			public IntPtr SetMiscLedState;

			public IntPtr SendCommand;

			public IntPtr SetOneClickPerDetent;
			public IntPtr GetOneClickPerDetent;
			public IntPtr DisplayRotationZeroDegrees;

			public IntPtr GetRpgSampleClockPeriod;
			public IntPtr SetRpgSampleClockPeriod;

			public IntPtr SendRPGEvent;
			
			};

		#endregion

		/// <summary>
		/// Keeps the delegate reachable so the garbage collector cannot collect it while native
		/// code still holds its function pointer.
		/// </summary>
		private static CreateFPObjects_delegate TheCreateFPObjects_delegate;

		private delegate HResult CreateFPObjects_delegate(ref NativeCallbacks pCallBackStructure);
		/// <summary>
		/// Each successful CreateFPObjects call appends one wrapper here.
		/// </summary>
		private static List<FpUsbObjectWrapper> g_FpWrappers = new List<FpUsbObjectWrapper>();
		private delegate Int64 CreateFPObject_delegate(out Int32 hFPObj);

		public static void RegisterNativeCallbacks()
		{
            TheCreateFPObjects_delegate = CreateFPObjects;
            IntPtr fn = Marshal.GetFunctionPointerForDelegate(TheCreateFPObjects_delegate);
			NativeMethods.DllRegister(fn);
		}
		
		private static HResult CreateFPObjects(ref NativeCallbacks callBackStruct)
		{
			try
			{
				g_FpWrappers.Add(new FpUsbObjectWrapper(ref callBackStruct));
			}
			catch( Exception err )
				{
				// Turns the exception into an HResult through NativeInterop.SetLastNativeError, so
				// the exception never crosses into native code.
				return NativeInterop.SetLastNativeError(err);
				}
			return HResult.S_OK;
		}
	}
}
