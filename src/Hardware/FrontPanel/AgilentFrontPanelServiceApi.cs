/*
 * Declares the status values a front panel service response can report and the custom command
 * numbers for registering or unregistering a window handle with the service.
 */
using System.Security.Permissions;
using System.ServiceProcess;
using System.Windows.Forms;
using Agilent.Cdf.Api;
using Microsoft.Win32;

namespace Agilent.Cdf.Api.Hardware.FrontPanel
{
    public enum ResponseStatus
    {
        None,
        Success,
        NotImplemented,
        Failed,
    }

    #region "Constants"
    #region "AgilentFrontPanelServiceCustomCommand"
    public enum AgilentFrontPanelServiceCustomCommand
    {
        None = 0,
        RegisterWindowsHandle   = 201,
        UnregisterWindowsHandle = 202,
    }
    #endregion // AgilentFrontPanelServiceCustomCommand
    #endregion // "Constants"
}
