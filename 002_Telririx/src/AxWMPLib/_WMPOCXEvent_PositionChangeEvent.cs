using System;
namespace AxWMPLib {
	/// <summary>
	/// Both positions are doubles, so handlers can compare old and new to tell the direction and
	/// size of a seek.
	/// </summary>
	public delegate void _WMPOCXEvents_PositionChangeEventHandler(object sender,_WMPOCXEvents_PositionChangeEvent e);

	//Wrapper class for the Event Parameters.

	public class _WMPOCXEvents_PositionChangeEvent: System.EventArgs {
		double _oldPosition, _newPosition;

		//Constructor
		public _WMPOCXEvents_PositionChangeEvent(double oldPosition, double newPosition) {
			this._oldPosition=oldPosition;
			this._newPosition=newPosition;
		}

		//Public properties representing the individual parameters passed to the event.
		public double oldPosition { get { return this._oldPosition; }}
		public double newPosition { get { return this._newPosition; }}
	}
}
