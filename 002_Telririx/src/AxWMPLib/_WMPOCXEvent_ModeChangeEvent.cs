using System;
namespace AxWMPLib {
	/// <summary>
	/// Carries a mode name and its new on or off value, both fixed once the event is built.
	/// </summary>
	public delegate void _WMPOCXEvents_ModeChangeEventHandler(object sender,_WMPOCXEvents_ModeChangeEvent e);

	//Wrapper class for the Event Parameters.

	public class _WMPOCXEvents_ModeChangeEvent: System.EventArgs {
		string _ModeName;
		bool _NewValue;

		//Constructor
		public _WMPOCXEvents_ModeChangeEvent(string ModeName, bool NewValue) {
			this._ModeName=ModeName;
			this._NewValue=NewValue;
		}

		//Public properties representing the individual parameters passed to the event.
		public string ModeName { get { return this._ModeName; }}
		public bool NewValue { get { return this._NewValue; }}
	}
}
