using System;
namespace AxWMPLib {
	/// <summary>
	/// The changed playlist is handed on as a plain object, unchecked and uncopied.
	/// </summary>
	public delegate void _WMPOCXEvents_PlaylistChangeEventHandler(object sender,_WMPOCXEvents_PlaylistChangeEvent e);

	//Wrapper class for the Event Parameters.

	public class _WMPOCXEvents_PlaylistChangeEvent: System.EventArgs {
		object _Playlist;

		//Constructor
		public _WMPOCXEvents_PlaylistChangeEvent(object Playlist) {
			this._Playlist=Playlist;
		}

		//Public properties representing the individual parameters passed to the event.
		public object Playlist { get { return this._Playlist; }}
	}
}
