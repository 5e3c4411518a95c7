using System;
namespace AxWMPLib {
	/// <summary>
	/// Carries no coordinates, so handlers cannot read where the pointer moved.
	/// </summary>
	public delegate void _WMPOCXEvents_MouseMoveEventHandler(object sender,_WMPOCXEvents_MouseMoveEvent e);

	//Wrapper class for the Event Parameters.

	public class _WMPOCXEvents_MouseMoveEvent: System.EventArgs {
	}
}
