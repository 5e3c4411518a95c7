using System;
namespace AxWMPLib {
	public delegate void _WMPOCXEvents_StringCollectionChangeEventHandler(object sender,_WMPOCXEvents_StringCollectionChangeEvent e);

	//Wrapper class for the Event Parameters.

	public class _WMPOCXEvents_StringCollectionChangeEvent: System.EventArgs {
		/// <summary>
		/// The collection arrives as a plain object, so any typed access needs a cast by the
		/// handler.
		/// </summary>
		object _pdispStringCollection;
		/// <summary>
		/// Typed as a general Enum, so the concrete enum type is only known at run time.
		/// </summary>
		Enum _vbType;
		int _lCollectionIndex;

		//Constructor
		public _WMPOCXEvents_StringCollectionChangeEvent(object pdispStringCollection, Enum vbType, int lCollectionIndex) {
			this._pdispStringCollection=pdispStringCollection;
			this._vbType=vbType;
			this._lCollectionIndex=lCollectionIndex;
		}

		//Public properties representing the individual parameters passed to the event.
		public object pdispStringCollection { get { return this._pdispStringCollection; }}
		public Enum vbType { get { return this._vbType; }}
		public int lCollectionIndex { get { return this._lCollectionIndex; }}
	}
}
