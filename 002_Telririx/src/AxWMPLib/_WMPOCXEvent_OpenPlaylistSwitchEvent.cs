using System;
namespace AxWMPLib {
	/// <summary>
	/// The new item is passed as a plain object and is neither cast nor checked for null.
	/// </summary>
	public delegate void _WMPOCXEvents_OpenPlaylistSwitchEventHandler(object sender,_WMPOCXEvents_OpenPlaylistSwitchEvent e);

	//Wrapper class for the Event Parameters.

	public class _WMPOCXEvents_OpenPlaylistSwitchEvent: System.EventArgs {
		object _pItem;

		//Constructor
		public _WMPOCXEvents_OpenPlaylistSwitchEvent(object pItem) {
			this._pItem=pItem;
		}

		//Public properties representing the individual parameters passed to the event.
		public object pItem { get { return this._pItem; }}
	}
}
