using System;
using System.Runtime.InteropServices;

namespace Telririx.Unit.Shell.Interfaces
{
  /// <summary>
  /// Interop types and constants for the native ccTalk library. Field order and sizes must match
  /// the native layout.
  /// </summary>
  public class EfcoCctalkLibTypes
  {
    /// <summary>
    /// With 4-byte packing, two padding bytes follow RequiredDevices. The IntPtr fields are 4 or 8
    /// bytes depending on process bitness.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct CCTALKLIB_INIT
    {
      public Int32 PortMin;
      public Int32 PortMax;
      public UInt16 RequiredDevices;
      public Int32 NotePayoutValue;
      public Int32 NoteRecycleCount;
      public IntPtr CoinValues;
      public IntPtr NoteValues;
      public IntPtr CoinPaths;
    };

    public struct COIN_PATH
    {
      public Int16 Coin;
      /// <summary>
      /// Fixed at 4 bytes inline in the native struct.
      /// </summary>
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.U1)]
      public Byte[] Path;
    };

    /// <summary>
    /// Device-type bit flags, combined with | when building RequiredDevices.
    /// </summary>
    public const UInt16 DT_CA = 0x0001;
    public const UInt16 DT_HOPPER_1 = 0x0002;
    public const UInt16 DT_HOPPER_2 = 0x0004;
    public const UInt16 DT_HOPPER_3 = 0x0008;
    public const UInt16 DT_HOPPER_4 = 0x0010;
    public const UInt16 DT_ECA = 0x0010;
    public const UInt16 DT_EHOPPER = 0x0010;
    public const UInt16 DT_BNV = 0x0020;
    public const UInt16 DT_REC = 0x0040;
    public const UInt16 DT_TRUSTED = 0x8000;
    /// <summary>
    /// DT_MASK keeps the low byte of device bits. DR_MASK also keeps DT_TRUSTED at 0x8000.
    /// </summary>
    public const UInt16 DT_MASK = 0x00FF;
    public const UInt16 DR_MASK = 0x80FF;
    /// <summary>
    /// Covers DT_HOPPER_1 to DT_HOPPER_3: 0x02 | 0x04 | 0x08 = 0x0E.
    /// </summary>
    public const UInt16 DT_HOPPER_MASK = 0x000E;

    /// <summary>
    /// Negative values are failures, 0 means paying out, and 1 means success. PAY_STATUS.Status
    /// carries these as Int32.
    /// </summary>
    public enum PAYOUT_STATUS
    {
      PS_RESET_ERROR = -6,
      PS_JAM = -5,
      PS_OPTO_FRAUD = -4,
      PS_DISPENSE_ERROR = -3,
      PS_FAIL = -2,
      PS_EMPTY = -1,
      PS_PAYING_OUT = 0,
      PS_OK = 1
    };

    /// <summary>
    /// Bit flags tested against CCTALKDATA.Events. EVENT_INIT_DONE is the top bit, so Events must
    /// stay unsigned 32-bit.
    /// </summary>
    public const UInt32 EVENT_COIN = 0x00000001;
    public const UInt32 EVENT_NOTE = 0x00000002;
    public const UInt32 EVENT_HOPPER = 0x00000004;
    public const UInt32 EVENT_NOTE_OUT = 0x00000008;
    public const UInt32 EVENT_ECOIN = 0x00000010;
    public const UInt32 EVENT_EHOPPER = 0x00000020;
    public const UInt32 EVENT_HOPPER_ERROR = 0x00000100;
    public const UInt32 EVENT_NOTE_PAYOUT_ERROR = 0x00000200;
    public const UInt32 EVENT_TAKE_NOTE = 0x00000400;
    public const UInt32 EVENT_PAYOUT_IOU = 0x00000800;
    public const UInt32 EVENT_EPAYOUT_REQ = 0x00001000;
    public const UInt32 EVENT_INIT_FAIL = 0x40000000;
    public const UInt32 EVENT_INIT_DONE = 0x80000000;
    public const UInt32 EVENT_BARCODE = 0x00000020;
    public const UInt32 EVENT_BARCODE_ESCROW = 0x00000040;

    /// <summary>
    /// Default sequential layout: two padding bytes follow the Int16 Error before EMoneyIn.
    /// </summary>
    public struct CCTALKDATA
    {
      public UInt32 Events;
      public Int32 CoinsIn;
      public Int32 NotesIn;
      public Int32 CoinsOut;
      public Int32 NotesOut;
      public Int16 Error;
      public Int32 EMoneyIn;
      public Int32 EMoneyOut;
      public Int32 EMoneyEventCounter;
    };

    public struct CCTVERSION
    {
      /// <summary>
      /// A fixed inline buffer whose last char is the terminating null, so longer strings are cut
      /// short.
      /// </summary>
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] 
      public string DateString;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)] 
      public string VersionString;
    };

    public struct EMONEY_STATE
    {
      public Int32 VtpChange;
      public Int32 CreditChange;
      public Int32 PayChange;
      public Int32 Credit;
      /// <summary>
      /// A Boolean field in a struct marshals as a 4-byte Win32 BOOL by default.
      /// </summary>
      public Boolean Reset;
    };

    public struct PAY_STATUS
    {
      //# value being dispensed
      public Int16 Denomination;
      //# amount to be dispensed (denomination * quantity)
      public Int32 ToPay;
      //# amount sitting in the payout buffer (= ToPay - amount already paid out)
      public Int32 LeftToPay;
      //# total amount paid out to date (computed from the LeftToPay transitions)
      public Int32 Paid;
      //# log file data - not used within here
      public Int16 PayType;
      //# one of [PS_RESET_ERROR, PS_JAM, PS_OPTO_FRAUD, PS_DISPENSE_ERROR, PS_FAIL, PS_EMPTY, PS_PAYING_OUT, PS_OK]
      public Int32 Status;
      //# equal to LeftToPay above, if nothing can be (or was) paid out; else equals (LeftToPay - total paid out to date) if the payout terminates in failure;
      public Int32 PayoutResult;
      //# set to FALSE when a payout has completed, or cannot complete for some reason
      public Boolean PayoutInProgress;
      //# The device that we're trying to pay out on; one of [1, DT_HOPPER_1, DT_HOPPER_2, DT_HOPPER_3, DT_HOPPER_4, DT_EHOPPER]
      public Int32 Device;
    };
  }
}
