using System;
namespace AxWMPLib {
	/// <summary>
	/// Carries the added playlist's name and address exactly as the player supplied them, including
	/// null or empty strings.
	/// </summary>
	public delegate void _WMPOCXEvents_PlaylistCollectionPlaylistAddedEventHandler(object sender,_WMPOCXEvents_PlaylistCollectionPlaylistAddedEvent e);

	//Wrapper class for the Event Parameters.

	public class _WMPOCXEvents_PlaylistCollectionPlaylistAddedEvent: System.EventArgs {
		string _bstrPlaylistName, _bstrUrl;

		//Constructor
		public _WMPOCXEvents_PlaylistCollectionPlaylistAddedEvent(string bstrPlaylistName, string bstrUrl) {
			this._bstrPlaylistName=bstrPlaylistName;
			this._bstrUrl=bstrUrl;
		}

		//Public properties representing the individual parameters passed to the event.
		public string bstrPlaylistName { get { return this._bstrPlaylistName; }}
		public string bstrUrl { get { return this._bstrUrl; }}
	}
}
