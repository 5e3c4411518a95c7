using System;
using System.ComponentModel;
namespace AxWMPLib {
	/// <summary>
	/// All three codes stay raw integers; only Description is meant to be read as text.
	/// </summary>
	public delegate void _WMPOCXEvents_WarningEventHandler(object sender,_WMPOCXEvents_WarningEvent e);

	//Wrapper class for the Event Parameters.

	public class _WMPOCXEvents_WarningEvent: System.EventArgs {
		int _WarningType, _SubType, _param;
		string _Description;

		//Constructor
		public _WMPOCXEvents_WarningEvent(int WarningType, int SubType, int param, string Description) {
			this._WarningType=WarningType;
			this._SubType=SubType;
			this._param=param;
			this._Description=Description;
		}

		//Public properties representing the individual parameters passed to the event.
		public int WarningType { get { return this._WarningType; }}
		public int SubType { get { return this._SubType; }}
		public int param { get { return this._param; }}
		public string Description { get { return this._Description; }}
	}
}
