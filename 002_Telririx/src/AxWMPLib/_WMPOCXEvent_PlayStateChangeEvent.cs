using System;
namespace AxWMPLib {
	/// <summary>
	/// The new play state is kept as the raw integer from the player; callers must map its values
	/// themselves.
	/// </summary>
	public delegate void _WMPOCXEvents_PlayStateChangeEventHandler(object sender,_WMPOCXEvents_PlayStateChangeEvent e);

	//Wrapper class for the Event Parameters.

	public class _WMPOCXEvents_PlayStateChangeEvent: System.EventArgs {
		int _NewState;

		//Constructor
		public _WMPOCXEvents_PlayStateChangeEvent(int NewState) {
			this._NewState=NewState;
		}

		//Public properties representing the individual parameters passed to the event.
		public int NewState { get { return this._NewState; }}
	}
}
