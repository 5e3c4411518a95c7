using System;
namespace AxWMPLib {
	/// <summary>
	/// Carries no button, shift or position data, so handlers can only learn that a press happened.
	/// </summary>
	public delegate void _WMPOCXEvents_MouseDownEventHandler(object sender,_WMPOCXEvents_MouseDownEvent e);

	//Wrapper class for the Event Parameters.

	public class _WMPOCXEvents_MouseDownEvent: System.EventArgs {
	}
}
