using System;
namespace AxWMPLib {
	/// <summary>
	/// The new open state is kept as the raw integer the player reported, with no range check.
	/// </summary>
	public delegate void _WMPOCXEvents_OpenStateChangeEventHandler(object sender,_WMPOCXEvents_OpenStateChangeEvent e);

	//Wrapper class for the Event Parameters.

	public class _WMPOCXEvents_OpenStateChangeEvent: System.EventArgs {
		int _NewState;

		//Constructor
		public _WMPOCXEvents_OpenStateChangeEvent(int NewState) {
			this._NewState=NewState;
		}

		//Public properties representing the individual parameters passed to the event.
		public int NewState { get { return this._NewState; }}
	}
}
