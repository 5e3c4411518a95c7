using System;
namespace AxWMPLib {
	/// <summary>
	/// The flag says whether the named playlist is now marked deleted or has had that mark cleared,
	/// so handlers must read it rather than assume deletion.
	/// </summary>
	public delegate void _WMPOCXEvents_PlaylistCollectionPlaylistSetAsDeletedEventHandler(object sender,_WMPOCXEvents_PlaylistCollectionPlaylistSetAsDeletedEvent e);

	//Wrapper class for the Event Parameters.

	public class _WMPOCXEvents_PlaylistCollectionPlaylistSetAsDeletedEvent: System.EventArgs {
		string _bstrPlaylistName;
		bool _varfIsDeleted;

		//Constructor
		public _WMPOCXEvents_PlaylistCollectionPlaylistSetAsDeletedEvent(string bstrPlaylistName, bool varfIsDeleted) {
			this._bstrPlaylistName=bstrPlaylistName;
			this._varfIsDeleted=varfIsDeleted;
		}

		//Public properties representing the individual parameters passed to the event.
		public string bstrPlaylistName { get { return this._bstrPlaylistName; }}
		public bool varfIsDeleted { get { return this._varfIsDeleted; }}
	}
}
