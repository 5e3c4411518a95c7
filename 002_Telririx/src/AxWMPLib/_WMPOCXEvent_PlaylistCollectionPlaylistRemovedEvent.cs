using System;
namespace AxWMPLib {
	/// <summary>
	/// Only the name of the removed playlist is passed on, since the playlist itself is gone.
	/// </summary>
	public delegate void _WMPOCXEvents_PlaylistCollectionPlaylistRemovedEventHandler(object sender,_WMPOCXEvents_PlaylistCollectionPlaylistRemovedEvent e);

	//Wrapper class for the Event Parameters.

	public class _WMPOCXEvents_PlaylistCollectionPlaylistRemovedEvent: System.EventArgs {
		string _bstrPlaylistName;

		//Constructor
		public _WMPOCXEvents_PlaylistCollectionPlaylistRemovedEvent(string bstrPlaylistName) {
			this._bstrPlaylistName=bstrPlaylistName;
		}

		//Public properties representing the individual parameters passed to the event.
		public string bstrPlaylistName { get { return this._bstrPlaylistName; }}
	}
}
