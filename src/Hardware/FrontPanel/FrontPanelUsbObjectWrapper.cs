/*
 * Exposes a USB front panel to native code by turning its own instance methods into function
 * pointers that native code calls. The constructor fills the caller's NativeCallbacks struct with
 * one pointer per operation and tags it with this instance's hash code. Native code is expected to
 * call Open first; every other panel operation returns E_HANDLE until FP exists, and Close or the
 * finalizer tears it down again. Knob events travel the other way: FP raises RpgSpin and
 * FP_RpgSpin forwards the report bytes to native code. Failures are recorded through
 * NativeInterop.SetLastNativeError and returned as HResult codes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;

namespace Agilent.Cdf.Api.Hardware.FrontPanel
{
	/// <summary>
	/// Each instance owns at most one FrontPanelObject at a time and exists mainly to supply
	/// callbacks to native code.
	/// </summary>
	class FpUsbObjectWrapper
	{
		#region local_data
		
		/// <summary>
		/// Copy of the struct filled in by the constructor, holding the function pointers handed to
		/// native code.
		/// </summary>
		FrontPanelNativeInterop.NativeCallbacks Callbacks;
		/// <summary>
		/// The open panel, or null before Open, after Close and after any failed Open; most
		/// callbacks check it first.
		/// </summary>
		FrontPanelObject FP;
		

		#endregion
		#region trivial_ctor
		/// <summary>
		/// Disposes any open panel and then drops the delegate list; after this runs, the delegates
		/// behind the pointers in Callbacks are no longer held by this list.
		/// </summary>
		~FpUsbObjectWrapper()
		{
			RemoveFrontPanelObject();
		    keepalive.Clear();
		    keepalive = null;
		    System.GC.Collect();
		}
		
		/// <summary>
		/// Unsubscribes FP_RpgSpin before closing, so no knob event is forwarded for a panel that
		/// is being disposed. Calling it with no open panel does nothing.
		/// </summary>
		void RemoveFrontPanelObject()
		{
			if (FP != null)
			{
				FP.RpgSpin -= FP_RpgSpin;
				FP.Close();
				FP.Dispose();
				FP = null;
				System.GC.Collect();
			}
		}

		#endregion
		#region ctor
		
		/// <summary>
		/// Holds every delegate whose function pointer was given out.
		/// Marshal.GetFunctionPointerForDelegate does not keep the delegate alive, so without this
		/// list the garbage collector could free a delegate that native code still calls.
		/// </summary>
		List<Delegate> keepalive = new List<Delegate>(); 

		/// <summary>
		/// Must run before native code uses any callback, since it writes all the pointers into the
		/// caller's struct through the ref parameter.
		/// </summary>
		public FpUsbObjectWrapper(ref FrontPanelNativeInterop.NativeCallbacks callbacks)
		{
			// The same hash value is passed with every knob event in FP_RpgSpin, so the event and
			// this callback set carry one shared identifier.
			callbacks.hashFPWrapperObj = GetHashCode();
			
			FrontPanelNativeInterop.Int32ArrayCallback_delegate Int32ArrayCallback;
			FrontPanelNativeInterop.VoidCallback_delegate VoidCallback;
			FrontPanelNativeInterop.Int32RefCallback_delegate Int32RefCallback;
			FrontPanelNativeInterop.ByteArrayCallback_delegate ByteArrayCallback;
			FrontPanelNativeInterop.BoolCallback_delegate BoolCallback;
			FrontPanelNativeInterop.ByteArraysCallback_delegate ByteArraysCallback;
			FrontPanelNativeInterop.BoolGetCallback_delegate BoolCallback2;
			FrontPanelNativeInterop.ByteCallback_delegate ByteCallback;


			Int32ArrayCallback = Open;
			// Adding to keepalive before handing out the pointer ties the delegate's lifetime to
			// this object.
			keepalive.Add(Int32ArrayCallback);
			callbacks.FPanelUsbOpen = Marshal.GetFunctionPointerForDelegate(Int32ArrayCallback);

			VoidCallback = Close;
			keepalive.Add(VoidCallback);
			callbacks.FPanelUsbClose = Marshal.GetFunctionPointerForDelegate(VoidCallback);

			Int32RefCallback = IsMicrochipFrontPanel;
			keepalive.Add(Int32RefCallback);
			callbacks.IsMicrochipFrontPanel = Marshal.GetFunctionPointerForDelegate(Int32RefCallback);
			
			ByteArrayCallback = GetCapabilities;
			keepalive.Add(ByteArrayCallback);
			callbacks.GetCapabilities = Marshal.GetFunctionPointerForDelegate(ByteArrayCallback);

			// Reusing a local variable is harmless here: each assignment creates a new delegate
			// instance, and the earlier one is already held in keepalive.
			ByteArrayCallback = GetGetFirmwareInformation;
			keepalive.Add(ByteArrayCallback);
			callbacks.GetFirmwareInformation = Marshal.GetFunctionPointerForDelegate(ByteArrayCallback);
			
			VoidCallback = BeginNormalOperation;
			keepalive.Add(VoidCallback);
			callbacks.BeginNormalOperation = Marshal.GetFunctionPointerForDelegate(VoidCallback);

			BoolCallback = DisplayOn;
			keepalive.Add(BoolCallback);
			callbacks.DisplayOn = Marshal.GetFunctionPointerForDelegate(BoolCallback);

			BoolCallback = AudioMute;
			keepalive.Add(BoolCallback);
			callbacks.AudioMute = Marshal.GetFunctionPointerForDelegate(BoolCallback);
		    
			ByteCallback = DisplayIntensity;
			keepalive.Add(ByteCallback);
			callbacks.DisplayIntensity = Marshal.GetFunctionPointerForDelegate(ByteCallback);
		    
			BoolCallback = BacklightOn;
			keepalive.Add(BoolCallback);
			callbacks.BacklightOn = Marshal.GetFunctionPointerForDelegate(BoolCallback);

			BoolCallback = SetMiscLedState;
			keepalive.Add(BoolCallback);
			callbacks.SetMiscLedState = Marshal.GetFunctionPointerForDelegate(BoolCallback);

			ByteArraysCallback = SendCommand;
			keepalive.Add(ByteArraysCallback);
			callbacks.SendCommand = Marshal.GetFunctionPointerForDelegate(ByteArraysCallback);

			BoolCallback = SetOneClickPerDetent;
			keepalive.Add(BoolCallback);
			callbacks.SetOneClickPerDetent = Marshal.GetFunctionPointerForDelegate(BoolCallback);

			BoolCallback2 = GetOneClickPerDetent;
			keepalive.Add(BoolCallback2);
			callbacks.GetOneClickPerDetent = Marshal.GetFunctionPointerForDelegate(BoolCallback2);

			BoolCallback = DisplayRotationZeroDegrees;
			keepalive.Add(BoolCallback);
			callbacks.DisplayRotationZeroDegrees = Marshal.GetFunctionPointerForDelegate(BoolCallback);

			ByteArrayCallback = GetRpgSampleClockPeriod;
			keepalive.Add(ByteArrayCallback);
			callbacks.GetRpgSampleClockPeriod = Marshal.GetFunctionPointerForDelegate(ByteArrayCallback);

			ByteCallback = SetRpgSampleClockPeriod;
			keepalive.Add(ByteCallback);
			callbacks.SetRpgSampleClockPeriod = Marshal.GetFunctionPointerForDelegate(ByteCallback);

			ByteArrayCallback = SendRPGEvent;
			keepalive.Add(ByteArrayCallback);
			callbacks.SendRPGEvent = Marshal.GetFunctionPointerForDelegate(ByteArrayCallback);

			// The struct is copied into the field; later changes to the caller's struct are not
			// seen here.
			Callbacks = callbacks;
		}

		#endregion
		#region internal_methods

		/// <summary>
		/// Replaces any panel that is already open, so calling Open twice leaves one panel
		/// subscribed, not two.
		/// </summary>
		HResult Open(Int32 dataLength, IntPtr dataInt32)
		{
			if (FP != null)
			{
				RemoveFrontPanelObject();
			}
			
			try
			{
				// A length of zero selects the parameterless FrontPanelObject constructor;
				// otherwise dataLength Int32 values are read from dataInt32.
				if (dataLength == 0)
				{
					FP = new FrontPanelObject();
				}
				else
				{
					Int32[] copyOfData = new Int32[dataLength];
					// The native buffer is copied into a managed array before use, so the panel
					// never keeps the native pointer.
					Marshal.Copy(dataInt32, copyOfData, 0, dataLength);
					
					FP = new FrontPanelObject(copyOfData);
					
					if (FP == null)
					{
						return NativeInterop.SetLastNativeError(HResult.E_HANDLE, "Failed to create FrontPanel Object");
					}
				}
				// Either panel forwards its knob events to native code.
				FP.RpgSpin += FP_RpgSpin;
				
				return HResult.S_OK;
			}
			catch (Exception ex)
			{
				// Any exception, including one raised while creating or configuring the panel, is
				// converted to an HRESULT and recorded instead of crossing into native code.
				return NativeInterop.SetLastNativeError(ex);
			}
		}

		/// <summary>
		/// Called from FP's event and from SendRPGEvent; the report bytes and their length go to
		/// native code with this instance's hash code.
		/// </summary>
		void FP_RpgSpin(object sender, DataIOInReportEventArgs e)
		{
			byte[] data = e.GetInputReport();
            NativeMethods.DllRPGEventCallback(this.GetHashCode(), data.Length, data);
		}

		/// <summary>
		/// Always returns S_OK, whether or not a panel was open.
		/// </summary>
		HResult Close()
		{
			if (FP != null)
			{
				RemoveFrontPanelObject();
			}
			return HResult.S_OK;
		}

		HResult IsMicrochipFrontPanel(ref int value)
		{
			if (FP == null)
			{
				return NativeInterop.SetLastNativeError(HResult.E_HANDLE, "No Open FrontPanel");
			}

			// The flag is passed as an int, 1 for true and 0 for false.
			value = FP.IsMicrochipFrontPanel ? 1 : 0;
			return HResult.S_OK;
			
		}

		/// <summary>
		/// Checks run in order: open panel, then nonzero length, then non-null buffer; the first
		/// failing check sets the error.
		/// </summary>
		HResult GetCapabilities(Int32 dataLength, IntPtr data)
		{
			if (FP == null)
			{
				return NativeInterop.SetLastNativeError(HResult.E_HANDLE, "No Open FrontPanel");
			}

			if (dataLength == 0)
			{
				return NativeInterop.SetLastNativeError(HResult.E_INVALIDARG, "GetCapabilities: dataLength = 0");
			}

			if (data == IntPtr.Zero)
			{
				return NativeInterop.SetLastNativeError(HResult.E_INVALIDARG, "GetCapabilities: data = NULL");
			}

			// The panel always fills a 63-byte buffer, and only the smaller of dataLength and 63
			// is copied out. For example, dataLength 16 copies 16 bytes, while dataLength 100
			// copies 63 and leaves the rest of the caller's buffer untouched.
			int desiredDataLength = 63;

			byte[] copyOfData = new byte[desiredDataLength];

			if (FP.GetCapabilities(copyOfData))
			{
				Marshal.Copy(copyOfData, 0, data, dataLength < desiredDataLength ? dataLength : desiredDataLength);
			}
			else
			{
				return NativeInterop.SetLastNativeError(HResult.E_FAIL, "GetCapabilities");
			}

			return HResult.S_OK;
		}
		
		/// <summary>
		/// Follows the same checks and 63-byte copy rule as GetCapabilities, but asks FP for
		/// firmware information.
		/// </summary>
		HResult GetGetFirmwareInformation(Int32 dataLength, IntPtr data)
		{
			if (FP == null)
			{
				return NativeInterop.SetLastNativeError(HResult.E_HANDLE, "No Open FrontPanel");
			}

			if (dataLength == 0)
			{
				return NativeInterop.SetLastNativeError(HResult.E_INVALIDARG, "GetCapabilities: dataLength = 0");
			}

			if (data == IntPtr.Zero)
			{
				return NativeInterop.SetLastNativeError(HResult.E_INVALIDARG, "GetCapabilities: data = NULL");
			}

			int desiredDataLength = 63;

			byte[] copyOfData = new byte[desiredDataLength];

			if (FP.GetFirmwareInformation(copyOfData))
			{
				Marshal.Copy(copyOfData, 0, data, dataLength < desiredDataLength ? dataLength : desiredDataLength);
			}
			else
			{
				return NativeInterop.SetLastNativeError(HResult.E_FAIL, "GetFirmwareInformation");
			}

			return HResult.S_OK;
		}

		/// <summary>
		/// Both buffers are required: zero lengths or null pointers return E_INVALIDARG before
		/// anything is sent.
		/// </summary>
		HResult SendCommand(Int32 cmdLength, IntPtr cmddata, Int32 responseLength, IntPtr responseData)
		{
			if (FP == null)
			{
				return NativeInterop.SetLastNativeError(HResult.E_HANDLE, "No Open FrontPanel");
			}

			if (cmdLength == 0)
			{
				return NativeInterop.SetLastNativeError(HResult.E_INVALIDARG, "SendCommand: cmdLength = 0");
			}
			if (cmddata == IntPtr.Zero)
			{
				return NativeInterop.SetLastNativeError(HResult.E_INVALIDARG, "SendCommand: cmddata = NULL");
			}

			if (responseLength == 0)
			{
				return NativeInterop.SetLastNativeError(HResult.E_INVALIDARG, "SendCommand: responseLength = 0");
			}
			if (responseData == IntPtr.Zero)
			{
				return NativeInterop.SetLastNativeError(HResult.E_INVALIDARG, "SendCommand: responseData = NULL");
			}

			byte[] cmdData = new byte[cmdLength];
			byte[] respData = new byte[responseLength];

			Marshal.Copy(cmddata, cmdData, 0, cmdLength);
			// The response buffer is also copied in, so FP.SendCommand starts from the caller's
			// initial response contents.
			Marshal.Copy(responseData, respData, 0, responseLength);
			
			if (FP.SendCommand(cmdData, respData))
			{
				// On success all responseLength bytes go back to the caller; on failure the native
				// response buffer is left as it was.
				Marshal.Copy(respData, 0, responseData, responseLength);

			}
			else
			{
				return NativeInterop.SetLastNativeError(HResult.E_FAIL, "SendCommand");
			}
			
			return HResult.S_OK;

		}

		HResult BeginNormalOperation()
		{
			if (FP == null)
			{
				return NativeInterop.SetLastNativeError(HResult.E_HANDLE, "No Open FrontPanel");
			}

			if (!FP.BeginNormalOperation())
			{
				return NativeInterop.SetLastNativeError(HResult.E_FAIL, "BeginNormalOperation");
			}

			return HResult.S_OK;
		}

		/// <summary>
		/// Most setters below share this shape: E_HANDLE with no panel, E_FAIL when FP returns
		/// false, otherwise S_OK.
		/// </summary>
		HResult DisplayOn(bool turnDisplayOn)
		{
			if (FP == null)
			{
				return NativeInterop.SetLastNativeError(HResult.E_HANDLE, "No Open FrontPanel");
			}

			if (!FP.DisplayOn(turnDisplayOn))
			{
				return NativeInterop.SetLastNativeError(HResult.E_FAIL, "DisplayOn failed.");
			}

			return HResult.S_OK;
		}

		HResult AudioMute(bool muteTheAudio)
		{
			if (FP == null)
			{
				return NativeInterop.SetLastNativeError(HResult.E_HANDLE, "No Open FrontPanel");
			}

			if (!FP.AudioMute(muteTheAudio))
			{
				return NativeInterop.SetLastNativeError(HResult.E_FAIL, "AutoMute failed.");
			}

			return HResult.S_OK;
		}
		
		/// <summary>
		/// The byte is passed to FP unchanged, and the result is S_OK whenever a panel is open.
		/// </summary>
		HResult DisplayIntensity(byte percent)
		{
			if (FP == null)
			{
				return NativeInterop.SetLastNativeError(HResult.E_HANDLE, "No Open FrontPanel");
			}

			if (FP != null)
			{
				FP.DisplayIntensity(percent);
			}

			return HResult.S_OK;
		}

		HResult BacklightOn(bool turnBacklightOn)
		{
			if (FP == null)
			{
				return NativeInterop.SetLastNativeError(HResult.E_HANDLE, "No Open FrontPanel");
			}

			if (!FP.BacklightOn(turnBacklightOn))
			{
				return NativeInterop.SetLastNativeError(HResult.E_FAIL, "BacklightOn failed.");
			}

			return HResult.S_OK;
		}

		HResult SetMiscLedState(bool turnLedOn)
		{
			if (FP == null)
			{
				return NativeInterop.SetLastNativeError(HResult.E_HANDLE, "No Open FrontPanel");
			}

			if (!FP.SetMiscLedState(turnLedOn))
			{
				return NativeInterop.SetLastNativeError(HResult.E_FAIL, "SetMiscLedState failed.");
			}

			return HResult.S_OK;
		}

		HResult SetOneClickPerDetent(bool value)
		{
			if (FP == null)
			{
				return NativeInterop.SetLastNativeError(HResult.E_HANDLE, "No Open FrontPanel");
			}

			if (!FP.SetOneClickPerDetent(value))
			{
				return NativeInterop.SetLastNativeError(HResult.E_FAIL, "SetOneClickPerDetent failed.");
			}

			return HResult.S_OK;
		}
		
		/// <summary>
		/// The value comes back through the ref parameter, filled in by FP.GetOneClickPerDetent.
		/// </summary>
		HResult GetOneClickPerDetent(ref bool value)
		{
			if (FP == null)
			{
				return NativeInterop.SetLastNativeError(HResult.E_HANDLE, "No Open FrontPanel");
			}

			if (!FP.GetOneClickPerDetent(ref value))
			{
				return NativeInterop.SetLastNativeError(HResult.E_FAIL, "GetOneClickPerDetent failed.");
			}

			return HResult.S_OK;
		}

		HResult DisplayRotationZeroDegrees(bool value)
		{
			if (FP == null)
			{
				return NativeInterop.SetLastNativeError(HResult.E_HANDLE, "No Open FrontPanel");
			}

			if (!FP.DisplayRotationZeroDegrees(value))
			{
				return NativeInterop.SetLastNativeError(HResult.E_FAIL, "DisplayRotationZeroDegrees failed.");
			}

			return HResult.S_OK;
		}

		/// <summary>
		/// Uses the same 63-byte buffer and the same min(dataLength, 63) copy as GetCapabilities.
		/// </summary>
		HResult GetRpgSampleClockPeriod(Int32 dataLength, IntPtr data)
		{
			if (FP == null)
			{
				return NativeInterop.SetLastNativeError(HResult.E_HANDLE, "No Open FrontPanel");
			}

			if (dataLength == 0)
			{
				return NativeInterop.SetLastNativeError(HResult.E_INVALIDARG, "GetCapabilities: dataLength = 0");
			}

			if (data == IntPtr.Zero)
			{
				return NativeInterop.SetLastNativeError(HResult.E_INVALIDARG, "GetCapabilities: data = NULL");
			}

			int desiredDataLength = 63;

			byte[] copyOfData = new byte[desiredDataLength];

			if (FP.GetRpgSampleClockPeriod(copyOfData))
			{
				Marshal.Copy(copyOfData, 0, data, dataLength < desiredDataLength ? dataLength : desiredDataLength);
			}
			else
			{
				return NativeInterop.SetLastNativeError(HResult.E_FAIL, "GetRpgSampleClockPeriod failed.");
			}

			return HResult.S_OK;
		}

		HResult SetRpgSampleClockPeriod(byte value)
		{
			if (FP == null)
			{
				return NativeInterop.SetLastNativeError(HResult.E_HANDLE, "No Open FrontPanel");
			}

			if (!FP.SetRpgSampleClockPeriod(value))
			{
				return NativeInterop.SetLastNativeError(HResult.E_FAIL, "SetRpgSampleClockPeriod");
			}

			return HResult.S_OK;
		}
		
		/// <summary>
		/// Does not need an open panel: the bytes are copied and fed through FP_RpgSpin as if the
		/// panel had raised them, so native code gets them through the same callback path.
		/// </summary>
		HResult SendRPGEvent(Int32 dataLength, IntPtr data)
		{
			if (dataLength == 0)
			{
				return NativeInterop.SetLastNativeError(HResult.E_INVALIDARG, "SendRPGEvent: dataLength = 0");
			}

			if (data == IntPtr.Zero)
			{
				return NativeInterop.SetLastNativeError(HResult.E_INVALIDARG, "SendRPGEvent: data = NULL");
			}

			byte[] copyOfData = new byte[dataLength];

			Marshal.Copy(data, copyOfData, 0, dataLength);

			FP_RpgSpin(this, new DataIOInReportEventArgs(copyOfData));

			return HResult.S_OK;
		}

		#endregion
	}

	/// <summary>
	/// Records failures for native code through NativeMethods.SetLastFPanelUsbError and returns the
	/// HRESULT, so callers can write return SetLastNativeError(...).
	/// </summary>
	static class NativeInterop
	{
		internal static HResult SetLastNativeError(HResult hResult, string message)
		{
			// S_OK records nothing, so a success never overwrites an earlier error.
			if (hResult == HResult.S_OK)
			{
				return hResult;
			}

			StringBuilder sb = new StringBuilder(300);
			sb.Length = 0;

			// Captures the current call stack with file information; each frame adds its method
			// and line number, and the line is 0 when no symbol data is available.
			StackTrace st = new StackTrace(true);
			for (int i = 0; i < st.FrameCount; i++)
			{
				StackFrame sf = st.GetFrame(i);
				sb.AppendLine();
				sb.AppendFormat("Method: {0}", sf.GetMethod());
				sb.AppendLine();
				sb.AppendFormat(" Line Number: {0}", sf.GetFileLineNumber());
				sb.AppendLine();
			}
			
			NativeMethods.SetLastFPanelUsbError(hResult, message, sb.ToString());

			return hResult;
		}

		/// <summary>
		/// Extension method used by catch blocks; a null exception gives S_OK and records nothing.
		/// </summary>
		internal static HResult SetLastNativeError(this Exception ex)
		{
			if (ex == null)
			{
				return HResult.S_OK;
			}

			// The HRESULT comes from the exception itself, so the code native code sees reflects
			// the real exception type.
			HResult hResult = (HResult)Marshal.GetHRForException(ex);

			string errorMessage = CreateErrorMessage(ex);
			string stackTrace = CreateStackTrace(ex);

			NativeMethods.SetLastFPanelUsbError(hResult, errorMessage, stackTrace);
			
			return hResult;
		}

		private static string CreateErrorMessage(Exception ex)
		{
			return (ex.GetType().ToString() + ": " + ex.Message);
		}

		/// <summary>
		/// Pushes the outer exception and then each inner one, so popping lists the innermost
		/// first. For example, A wrapping B wrapping C gives C, then B, then A.
		/// </summary>
		private static string CreateStackTrace(Exception ex)
		{
			Stack<Exception> stk = new Stack<Exception>();
			stk.Push(ex);

			while (ex.InnerException != null)
			{
				ex = ex.InnerException;
				stk.Push(ex);
			}

			StringBuilder sb = new StringBuilder(300);
			sb.Length = 0;

			while (stk.Count != 0)
			{
				ex = stk.Pop();

				sb.Append(CreateErrorMessage(ex));
				sb.AppendLine();
				sb.Append(ex.StackTrace);
				// Puts a line break between entries but not after the last one.
				if (stk.Count != 0)
				{
					sb.AppendLine();
				}
			}

			return sb.ToString();
		}
	}
}
