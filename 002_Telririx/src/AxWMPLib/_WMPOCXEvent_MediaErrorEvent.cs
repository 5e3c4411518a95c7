using System;
namespace AxWMPLib {
	/// <summary>
	/// Handlers receive the raw media object exactly as the control passed it; it may be null and
	/// is not inspected here.
	/// </summary>
	public delegate void _WMPOCXEvents_MediaErrorEventHandler(object sender,_WMPOCXEvents_MediaErrorEvent e);

	//Wrapper class for the Event Parameters.

	public class _WMPOCXEvents_MediaErrorEvent: System.EventArgs {
		object _pMediaObject;

		//Constructor
		public _WMPOCXEvents_MediaErrorEvent(object pMediaObject) {
			// Stored as given; no copy is made, so the handler sees the same object the player
			// raised.
			this._pMediaObject=pMediaObject;
		}

		//Public properties representing the individual parameters passed to the event.
		public object pMediaObject { get { return this._pMediaObject; }}
	}
}
