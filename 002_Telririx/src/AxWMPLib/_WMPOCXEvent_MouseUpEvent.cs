using System;
namespace AxWMPLib {
	/// <summary>
	/// Carries no button or position data, so handlers only learn that a release happened.
	/// </summary>
	public delegate void _WMPOCXEvents_MouseUpEventHandler(object sender,_WMPOCXEvents_MouseUpEvent e);

	//Wrapper class for the Event Parameters.

	public class _WMPOCXEvents_MouseUpEvent: System.EventArgs {
	}
}
