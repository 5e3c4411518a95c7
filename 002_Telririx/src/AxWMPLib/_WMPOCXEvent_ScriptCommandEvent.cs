using System;
namespace AxWMPLib {
	/// <summary>
	/// Type and parameter are kept as the strings the player sent; handlers decide how to interpret
	/// them.
	/// </summary>
	public delegate void _WMPOCXEvents_ScriptCommandEventHandler(object sender,_WMPOCXEvents_ScriptCommandEvent e);

	//Wrapper class for the Event Parameters.

	public class _WMPOCXEvents_ScriptCommandEvent: System.EventArgs {
		string _scType, _Param;

		//Constructor
		public _WMPOCXEvents_ScriptCommandEvent(string scType, string Param) {
			this._scType=scType;
			this._Param=Param;
		}

		//Public properties representing the individual parameters passed to the event.
		public string scType { get { return this._scType; }}
		public string Param { get { return this._Param; }}
	}
}
