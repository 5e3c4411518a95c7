/*
 * Drives a ccTalk bill validator with a note recycler through native cctalk.dll calls, as a state
 * machine that takes at most one step per Pump call, and only once the nextTick deadline has
 * passed. Starting gets the bus from the parent device and sets up encryption. Initializing reads
 * the device and maps its 16 bill channels onto AcceptorItems, then configures the recycler. Idle
 * polls buffered bill events, raises ItemEscrowed or ItemAccepted and sends escrow routing
 * decisions. Dispense, called on another thread, sets paying and waits while the pump goes through
 * Dispense/Dispensing or Dump/Dumping and clears it; any exception thrown in a pump step turns the
 * status into Fatal.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using Telririx.Unit.Shell.Interfaces;
using System.Threading;

namespace Telririx.Unit.Devices
{
    /// <summary>
    /// Acts as acceptor and dispenser over one device: notes come in through the validator, and
    /// notes of the one item chosen in Initializing are paid back out of the recycler.
    /// </summary>
    public class ItlNv11 : Device, IAcceptor, IDispenser
    {
        /// <summary>
        /// Every native call in this class takes the bus handle by ref and an encryption mode last,
        /// for which the class passes enc. The code treats a return of 0 as success and anything
        /// else as failure. Poll is the first call in Initializing, and a failure there throws, so
        /// the status becomes Fatal.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_Poll(ref IntPtr bus, int slave, int encryption);

        /// <summary>
        /// Units and Value are turned into pollInterval in milliseconds, because the Idle step adds
        /// pollInterval to Environment.TickCount. Units 1 takes Value as is, 2 multiplies it by 10
        /// and 3 multiplies it by 1000. For example, Units 2 and Value 20 give 200 ms between Idle
        /// polls.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_RequestPollingPriority(ref IntPtr bus,
                    int slave, out Byte units, out Byte value, int encryption);

        enum Cmd
        {
            None = 0, Poll,
        }

        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_RequestStatus(ref IntPtr bus,
                    int slave, out Byte status, int encryption);

        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_RequestCoinID(ref IntPtr bus,
                    int slave, int coinposition, byte[] identifier, int encryption);

        /// <summary>
        /// Called for positions 1 to 16 with a 100-byte buffer, which is then read as ASCII up to
        /// the first zero byte.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_RequestBillID(ref IntPtr bus,
            int slave, int position, byte[] identifier, int encryption);

        /// <summary>
        /// The two bytes carry one bit per channel: channels 1 to 8 go in the first byte and 9 to
        /// 16 in the second. The Idle step sets a bit for each channel it wants enabled.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_ModifyInhibitStatus(ref IntPtr bus,
                    int slave, Byte BitMaskinhibit1, Byte BitMaskinhibit2, int encryption);

        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_ReadBufferedCreditOrErrorCode(ref IntPtr bus,
                    int slave, ref cctalk_events ccevent, int encryption);

        /// <summary>
        /// Fills a cctalk_events structure. The Idle step compares its eventcount with
        /// last_eventcount to spot a new event and reads only the first slot of each array.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_ReadBufferedBillEvents(ref IntPtr bus,
                    int slave, ref cctalk_events ccevent, int encryption);

        /// <summary>
        /// Called from the Idle step with a fixed format byte, the 1-based channel number and the
        /// channel's required path.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_ModifySorterPaths(ref IntPtr bus, int slave,
                    byte format, byte coinposition, ulong path, int encryption);

        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_SwitchEncryptionCode(ref IntPtr bus, int slave,
                    byte[] secCode, byte action, int encryption);

        /// <summary>
        /// Its scaling factor and decimal places are logged and then overwritten with fixed values
        /// in Initializing.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_RequestCountryScalingFactor(ref IntPtr bus, int slave,
                    int country, ref int scalingFactor, ref int decimals, int encryption);

        /// <summary>
        /// Called with 1 in the Initialized state, just before the device is moved to Idle.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_ModifyMasterInhibitStatus(ref IntPtr bus, int slave,
                    byte inhibitStatus, int encryption);

        /// <summary>
        /// The class passes 1 for normal operation, or 1 | 2 = 3 from SetEscrowMode(true), so bit
        /// value 2 is what switches escrow on here.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_ModifyBillOperatingMode(ref IntPtr bus, int slave,
                    int controlMask, int encryption);

        /// <summary>
        /// Read back right after the mode is set in Initializing. The value is only logged.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_RequestBillOperatingMode(ref IntPtr bus, int slave,
                    ref byte billOpMode, int encryption);

        /// <summary>
        /// [In, Out] makes the marshaller copy the array's contents back after the call, so the
        /// caller's 100-byte buffer holds the text, which is read up to its first zero byte.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_RequestCurrencyRevision(ref IntPtr bus, int slave,
                    int countryCode, [In, Out] Byte[] currency, int encryption);

        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_RequestSerialNumber(ref IntPtr bus, int slave,
                ref ulong serialNumber, int encryption);

        /// <summary>
        /// routeCode is escrowDecision: 1 after AcceptItem and 0 after ReturnItem. errorCode is
        /// written but not read.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_RouteBill(ref IntPtr bus, int slave,
                int routeCode, ref byte errorCode, int encryption);

        /// <summary>
        /// Fills the encryptionSupport field during Starting. Only command_level is read
        /// afterwards.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_RequestEncryptionSupport(ref IntPtr bus, int slave,
                    ref cctalk_encryption_support encSupport);

        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_ReadEncryptedEvents(ref IntPtr bus, int slave,
                    ref cctalk_encryption_support encSupport, int encryption, byte[] desKey);

        /// <summary>
        /// Pack = 1 with sequential layout places the fields byte after byte with no padding. That
        /// gives six single bytes followed by two inline arrays of 6 and 8 bytes, 20 bytes in all,
        /// matching what the native call writes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        [Serializable]
        public struct cctalk_encryption_support
        {
            public byte protocol_level;
            public byte command_level;
            public byte protocol_key_size;
            public byte command_key_size;
            public byte command_block_size;
            public byte trusted_mode;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6, ArraySubType = UnmanagedType.U1)]
            public byte[] bnv_key;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.I1)]
            public byte[] des_key;
        }

        /// <summary>
        /// Pack = 1 lays out a 4-byte counter followed by two 5-byte inline arrays, 14 bytes in
        /// all. resulttype and result are parallel: slot 0 gives the channel and the path of the
        /// latest event, as the Idle step reads them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        [Serializable]
        public struct cctalk_events
        {
            /// <summary>
            /// Compared only for change against last_eventcount. The difference is never used as a
            /// number of new events.
            /// </summary>
            public int eventcount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5, ArraySubType = UnmanagedType.U1)]
            public byte[] resulttype;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5, ArraySubType = UnmanagedType.U1)]
            public byte[] result;
        }

        /// <summary>
        /// A raw ccTalk frame, used only by cctalk_RCRequestExpandedStatus and msg2String.
        /// msg2String prints it in frame order: destination address, data length, source address,
        /// header, then length data bytes.
        /// </summary>
        struct cctalk_Message
        {
            public int checksum;
            public byte[] data;
            public int header;
            public int hostaddress;
            public int length;
            public int slaveaddress;
        }

        /// <summary>
        /// Sends a hand-built cctalk_Message. The only caller here is
        /// cctalk_RCRequestExpandedStatus.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_RawSend(ref IntPtr bus,
                    cctalk_Message send_data,
                    cctalk_Message receive_data,
                    int encryption);

        /// <summary>
        /// Returns the recycler's current item setting in mc, which Initializing compares with
        /// rc_itemId before changing it.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_Vega_RequestVariableSet(ref IntPtr bus, int slave,
                             byte sel, ref Byte[] key, ref Byte mc, int encryption);

        /// <summary>
        /// Fills a status flag and counters. The class reads bit 0x4 of flag as the empty marker. A
        /// nonzero remaincnt means an operation is still running, paidcnt is the running count of
        /// notes paid out, and storedcnt is the count of notes stored away by a dump.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_Vega_RequestVegaRcStatus(ref IntPtr bus, int slave,
                    byte Sel, ref byte Flag, ref byte EventCNT, ref byte RemainCNT,
                    ref byte PaidCNT, ref byte UnpaidCNT, ref byte StoredCNT,
                    ref byte StoreCNT, int encryption);

        /// <summary>
        /// Initializing passes a fixed nonzero key when dispenser items exist and 0x00 when there
        /// are none.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_Vega_EnableVegaRc(ref IntPtr bus, int slave, byte key,
                    int encryption);

        /// <summary>
        /// Sets the item the recycler works with. Initializing sends rc_itemId, or 0 when there are
        /// no dispenser items, and a failure sets the status to Fatal.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_Vega_ModifyVariableMCSet(ref IntPtr bus, int slave,
                    byte sel, byte key, int encryption);

        /// <summary>
        /// billcnt comes from itemstopay cast to a byte, which Dispense keeps between 0 and 255.
        /// eventcnt is written by the call.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_Vega_DispenseVegaRc(ref IntPtr bus, int slave, byte sel,
                 byte[] sec, byte billcnt, ref byte eventcnt, int encryption);
        
        /// <summary>
        /// Receives rc_max_bills_in_recycler cast to a byte, so values above 255 wrap; for example,
        /// 300 is sent as 44.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_Vega_ModifyRCCount(ref IntPtr bus, int slave,
            byte sel, byte rccount, int encryption);

        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_Vega_RequestTotalCount(ref IntPtr bus, int slave, byte sel,
                    ref UInt64 incnt, ref UInt64 outcnt, ref UInt64 strcnt, int encryption);

        /// <summary>
        /// Reads how many notes the recycler holds. Initializing and Dumping copy it into
        /// rc_num_bills_in_recycler.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_Vega_RequestCurrentCount(ref IntPtr bus, int slave, byte sel,
             ref UInt32 currentcnt, int encryption);

        /// <summary>
        /// Starts moving the recycler's notes away. The Dumping state then follows progress through
        /// the recycler status request.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern Int32 cctalk_Vega_RequestStoreToVegaBox(ref IntPtr bus, int slave,
                    byte sel, ref byte eventcnt, int encryption); 

        /// <summary>
        /// Raised from the Idle step when an event reports path 1. With no handler attached, the
        /// step neither tracks an escrow decision nor sends a route.
        /// </summary>
        public event ItemEscrowedHandler ItemEscrowed;
        /// <summary>
        /// Raised for path 0 events. The recycler and cashbox counts are updated only inside the
        /// same handler check, so with no handler attached they are not updated.
        /// </summary>
        public event ItemAcceptedHandler ItemAccepted;
        /// <summary>
        /// Raised in the Dispensing state once for each note by which the device's paid count has
        /// grown.
        /// </summary>
        public event ItemDispensedHandler ItemDispensed;

        // Private fields
        int lastTick;
        /// <summary>
        /// Set by Enable and never cleared in this class. It holds Initialized back from Idle and
        /// lets Missing restart initialization.
        /// </summary>
        bool enabled;
        /// <summary>
        /// The ccTalk address parsed from the configuration string in Initialize.
        /// </summary>
        int slave;
        /// <summary>
        /// The Environment.TickCount deadline after which PumpOne does work. Each state sets it to
        /// now, to run again on the next Pump, or to a later time.
        /// </summary>
        int nextTick = 0;
        /// <summary>
        /// The native bus handle from the parent ICctalkInterfacer. Every call passes it by ref,
        /// and it is set only in the Starting step.
        /// </summary>
        IntPtr bus;
        int pollInterval;
        /// <summary>
        /// The bill event counter last seen. It is seeded in Initializing, so events already
        /// buffered before start-up are not reported.
        /// </summary>
        int last_eventcount;

        /// <summary>
        /// Per-channel state for the 16 bill positions. enable and path record what was last sent
        /// to the device, while enableRequired and pathRequired record what the host wants. The
        /// Idle step sends any difference and then copies the required values across. An itemId of
        /// 0 marks an unmapped channel, which Idle skips.
        /// </summary>
        private struct CoinChannel
        {
            public int itemId;
            public int enable;
            public int path;
            public int enableRequired;
            public int pathRequired;
        }

        /// <summary>
        /// Null until Starting creates it, so configuration calls made before then change nothing.
        /// Each Starting pass replaces it, wiping earlier enableRequired values.
        /// </summary>
        private CoinChannel[] coinChannels;
        /// <summary>
        /// Bit i-1 is set for each channel i mapped in Initializing and is only ever ORed in. The
        /// Idle step ANDs the enable mask with it, so unmapped channels stay inhibited.
        /// </summary>
        int masterAcceptMask;
        /// <summary>
        /// Forced to 100 in Initializing. It converts the four digits of a bill ID into
        /// AcceptorItem.Value units, for example 20 × 100 = 2000.
        /// </summary>
        int scalingFactor;
        int decimalPlaces;

        int biggestDuration = 0;

        /// <summary>
        /// Counts consecutive failed event reads in Idle. The fifth one throws and the status
        /// becomes Fatal. It is reset by a successful read and on entering Idle.
        /// </summary>
        int failCount = 0;

        // Used during Dispensing
        byte last_rceventcount;
        /// <summary>
        /// Id of the first AcceptorItem whose Value equals DispenserItems[0].Value. It is sent to
        /// the recycler and used to spot recyclable notes on acceptance and to find the dispensed
        /// item. If no item matches, the previous value is kept, 0 at first.
        /// </summary>
        int rc_itemId;
        /// <summary>
        /// Taken from DispenserItems[0].ItemStore.MaxItems, or 0 when there is no store, in which
        /// case accepted notes are never counted into the recycler.
        /// </summary>
        int rc_max_bills_in_recycler;
        /// <summary>
        /// The recycler count as the host sees it. It is loaded from the device in Initializing and
        /// after a dump; in between it goes up on accepted recyclable notes and down on dispensed
        /// ones, never below 0.
        /// </summary>
        int rc_num_bills_in_recycler;

        // Used during EscrowStack
        bool waitingForEscrowDecision;
        bool gotEscrowDecision;
        int escrowDecision;

        /// <summary>
        /// Starts at 2 and is lowered to 0 only when the device reports command level 101 in
        /// Starting. Nothing in this class raises it again afterwards.
        /// </summary>
        private int enc = 2;

        // arbitrary
        Byte[] bnvCode = new Byte[] {1, 2, 3, 4, 5, 6};

        /// <summary>
        /// Both lists must exist before configuration code calls CreateAcceptorItem and
        /// CreateDispenserItem, and Initializing reads both.
        /// </summary>
        public ItlNv11()
        {
            this.AcceptorItems = new List<AcceptorItem>();
            this.DispenserItems = new List<DispenserItem>();
        }

        #region "Device implementation"

        /// <summary>
        /// configuration must be a string holding the address. For example, "40" gives slave 40 and
        /// status Stopped, ready for Start. A null or non-numeric string makes TryParse fail, which
        /// sets Fatal. A non-string object throws InvalidCastException at the cast.
        /// </summary>
        public override void Initialize(int id, DeviceType type, DeviceModel model, string name, IDevice parentDevice, object configuration)
        {
            base.Initialize(id, type, model, name, parentDevice, configuration);

            if (int.TryParse((string) configuration, out slave))
            {
                UpdateStatus(DeviceStatus.Stopped, String.Empty);
            }
            else
            {
                UpdateStatus(DeviceStatus.Fatal, "Cannot parse address");
            }
        }

        /// <summary>
        /// Clearing the handlers means later pump steps skip the event raising and the counter
        /// updates guarded by the same null checks.
        /// </summary>
        public override void Dispose()
        {
            ItemEscrowed = null;
            ItemAccepted = null;
            ItemDispensed = null;
        }

        /// <summary>
        /// Dispensing counts as working but not as usable, because IsUsable accepts only Idle. A
        /// payout in progress therefore stops a second Dispense from starting.
        /// </summary>
        public override bool IsFunctional()
        {
            switch (this.Status)
            {
                case DeviceStatus.Idle:
                case DeviceStatus.Dispensing:
                case DeviceStatus.Busy:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Dispense refuses to start unless the status is exactly Idle.
        /// </summary>
        public override bool IsUsable()
        {
            return (this.Status == DeviceStatus.Idle);
        }

        void printf(string format, params object[] args)
        {
        }
        #endregion
        #region IAcceptor Members

        /// <summary>
        /// Filled by CreateAcceptorItem. Initializing matches its Value against the bill IDs, so
        /// items have to be created before that step runs.
        /// </summary>
        public List<AcceptorItem> AcceptorItems
        {
            get;
            set;
        }

        public void ConfigureMasterEnable(bool enable)
        {
        }

        /// <summary>
        /// The item is only registered here; a channel is tied to it by value the next time
        /// Initializing runs.
        /// </summary>
        public AcceptorItem CreateAcceptorItem(AcceptorItemType type, int id, int value, int credit, int cashboxPath, int dispenserPath, bool disabled, IItemStore cashboxItemStore, IItemStore dispenserItemStore)
        {
            AcceptorItem ret = new AcceptorItem(type, id, value, credit, cashboxPath, dispenserPath, disabled, cashboxItemStore, dispenserItemStore);
            AcceptorItems.Add(ret);
            return ret;
        }

        /// <summary>
        /// Only the enable flag is forwarded; a path takes effect only through
        /// ConfigureAcceptorItemPath.
        /// </summary>
        public void ConfigureAcceptorItem(AcceptorItem item, bool enable, int path)
        {
            this.ConfigureAcceptorItemEnable(item, enable);
        }

        /// <summary>
        /// Marks every channel mapped to the item. The next Idle poll sees enable differ from
        /// enableRequired and resends the whole 16-bit inhibit mask.
        /// </summary>
        public void ConfigureAcceptorItemEnable(AcceptorItem item, bool enable)
        {
            if (coinChannels != null)
            {
                for (int i = 0; i < coinChannels.Length; i++)
                {
                    if (coinChannels[i].itemId == item.Id)
                    {
                        coinChannels[i].enableRequired = (enable == true) ? 1 : 0;
                    }
                }
            }
        }

        /// <summary>
        /// The path is cast to a byte before being stored, so it wraps modulo 256; for example, 257
        /// is stored as 1. The next Idle poll sends the new path with ModifySorterPaths.
        /// </summary>
        public void ConfigureAcceptorItemPath(AcceptorItem item, int path)
        {
            if (coinChannels != null)
            {
                for (int i = 0; i < coinChannels.Length; i++)
                {
                    if (coinChannels[i].itemId == item.Id)
                    {
                        coinChannels[i].pathRequired = (byte)path;
                    }

                }
            }
        }

        /// <summary>
        /// Accepts exactly six characters that char.IsDigit accepts and stores each as its numeric
        /// value; for example, "907315" gives the bytes 9, 0, 7, 3, 1, 5. A failure partway through
        /// has already written the earlier digits. A null key throws NullReferenceException.
        /// </summary>
        public bool SetEncryptionKey(string key)
        {
            if (key.Length != 6)
                return false;

            for (int i = 0; i < 6; i++)
            {
                if (!char.IsDigit(key[i]))
                    return false;

                bnvCode[i] = Convert.ToByte(key[i] - '0');
            }

            // Moving a Fatal or Idle device back to Starting makes the next pump step send the new
            // code with SwitchEncryptionCode.
            if ((this.Status == DeviceStatus.Fatal) ||
                (this.Status == DeviceStatus.Idle))
                this.UpdateStatus(DeviceStatus.Starting, "Starting");

            return true;
        }

        /// <summary>
        /// Sends straight on the bus from the caller's thread, outside the pump. It relies on bus
        /// and slave having been set in Starting and Initialize. The result is not checked.
        /// </summary>
        public void SetEscrowMode(bool enabled)
        {
            if (enabled)
            {
                cctalk_ModifyBillOperatingMode(ref bus, slave, 1 | 2, enc);
            }
            else
            {
                cctalk_ModifyBillOperatingMode(ref bus, slave, 1, enc);
            }
        }

        /// <summary>
        /// Only a Stopped device starts. Setting nextTick to now makes the next Pump run the
        /// Starting step at once.
        /// </summary>
        public override void Start()
        {
            if (this.Status == DeviceStatus.Stopped)
            {
                nextTick = Environment.TickCount;
                UpdateStatus(DeviceStatus.Starting, String.Empty);
            }
        }

        /// <summary>
        /// Only requests the stop. A later due pump step moves Stopping to Stopped.
        /// </summary>
        public override void Stop()
        {
            if (this.Status != DeviceStatus.Stopped)
            {
                UpdateStatus(DeviceStatus.Stopping, String.Empty);
            }
        }

        public override void Enable()
        {
            enabled = true;
        }

        /// <summary>
        /// The owner calls this repeatedly. Each call runs at most one state step, and only once
        /// nextTick is due.
        /// </summary>
        public override void Pump()
        {
            PumpOne();
        }

        void PumpOne()
        {
            int result = 0;

            int now = Environment.TickCount;
            int duration = 0;


            // A lastTick of 0 marks the first call. After that, the gap between calls is measured
            // and its largest value is kept in biggestDuration.
            if (lastTick != 0)
                duration = now - lastTick;
            lastTick = Environment.TickCount;
            if (duration > biggestDuration)
                biggestDuration = duration;


            try
            {
                // The unchecked subtraction keeps the test right when TickCount wraps. For
                // example, with nextTick = int.MaxValue - 100 and a TickCount that has wrapped to
                // int.MinValue + 50, the difference is 151, which counts as due.
                if (unchecked(Environment.TickCount - nextTick) >= 0)
                {
                    // The default re-arm of 2 s applies to states that do not set their own
                    // deadline, such as Initialized while not enabled, and Missing.
                    nextTick = Environment.TickCount + 2000;

                    switch (this.Status)
                    {
                        case DeviceStatus.Starting:
                            // Until the parent interface is working, the check is repeated every
                            // 500 ms.
                            if (this.ParentDevice.IsFunctional())
                            {
                                // A fresh array clears all mappings. Setting enable to -1 makes
                                // the first Idle pass differ from any required value (0 or 1), so
                                // the full inhibit mask is sent once.
                                this.coinChannels = new CoinChannel[16];
                                for (int i = 0; i < 16; i++)
                                {
                                    coinChannels[i].enable = -1;
                                    coinChannels[i].enableRequired = 0;
                                }

                                // The cast throws InvalidCastException if the parent is not an
                                // ICctalkInterfacer. The catch below then sets the status to
                                // Fatal.
                                ICctalkInterfacer pi = (ICctalkInterfacer)ParentDevice;
                                bus = pi.GetBus();

                                result = cctalk_RequestEncryptionSupport(ref bus, slave,
                                            ref encryptionSupport);
                                System.Diagnostics.Debug.WriteLine(
                                    String.Format("cctalk_RequestEncryptionSupport result {0}", result));
                                if (result == 0)
                                {
                                    // Command level 101 switches the class to enc = 0 for every
                                    // later call. Otherwise enc keeps its current value.
                                    if (encryptionSupport.command_level == 101)
                                        enc = 0;
                                }
                                else
                                {
                                    System.Diagnostics.Debug.WriteLine(
                                            String.Format("EncryptionSupport req failed - unencrypted"));
                                }

                                // set encryption key
                                if (enc == 2)
                                {
                                    // The result affects only the debug output; enc is left
                                    // unchanged either way.
                                    result = cctalk_SwitchEncryptionCode(ref bus, 40,
                                        bnvCode, 0, 0);

                                    if (result == 0)
                                    {
                                        System.Diagnostics.Debug.WriteLine(
                                            String.Format("SwitchEncCode OK"));
                                    }
                                    else
                                    {
                                        System.Diagnostics.Debug.WriteLine(
                                            String.Format("SwitchEncCode fail, retrying " +
                                                          "without encryption"));
                                    }
                                }

                                System.Diagnostics.Debug.WriteLine(
                                        String.Format("Encryption is {0}", enc));

                                // Setting nextTick to now lets the next Pump move on to Opened
                                // without waiting.
                                UpdateStatus(DeviceStatus.Opened, String.Empty);
                                nextTick = Environment.TickCount;
                            }
                            else
                            {
                                nextTick = Environment.TickCount + 500;
                            }
                            break;

                        case DeviceStatus.Opened:
                            // addressScan is set here but not read anywhere in the class.
                            UpdateStatus(DeviceStatus.Initializing, String.Empty);
                            nextTick = Environment.TickCount;
                            addressScan = 1;
                            break;

                        // Every required read in this step throws when it fails, so the status
                        // becomes Fatal with that message and the later setup is skipped.
                        case DeviceStatus.Initializing:
                            {
                                nextTick = Environment.TickCount;
                                int t1 = Environment.TickCount;
                                result = cctalk_Poll(ref bus, slave, enc);
                                int t2 = Environment.TickCount;

                                if (result != 0)
                                    throw new Exception();

                                byte[] currency = new byte[100];
                                result = cctalk_RequestCurrencyRevision(ref bus, slave, 0, currency, enc);
                                if (result != 0)
                                    throw new Exception("RequestCurrencyRevision Failed");

                                int count = 0;
                                // The length is found as the index of the first zero byte, or the
                                // full 100 bytes if there is none. For example, six characters
                                // followed by a 0 give count 6.
                                for (count = 0; count < currency.Length; count++)
                                {
                                    if (currency[count] == 0)
                                        break;
                                }

                                string curstring = System.Text.Encoding.ASCII.GetString(
                                       currency, 0, count);

                                System.Diagnostics.Debug.WriteLine(
                                    String.Format("Currency rev {0}", curstring));

                                // The currency revision text becomes the device's reported
                                // version.
                                this.Version = curstring;

                                byte Units;
                                byte Value;
                                result = cctalk_RequestPollingPriority(ref bus, slave,
                                        out Units, out Value, enc);
                                if (result != 0)
                                    throw new Exception("RequestPollingPriority Failed");

                                // Any other Units value leaves pollInterval unchanged; on a first
                                // start that is 0, so Idle polls on every Pump call.
                                switch (Units)
                                {
                                    case 1:
                                        this.pollInterval = Value;
                                        break;
                                    case 2:
                                        this.pollInterval = Value * 10;
                                        break;
                                    case 3:
                                        this.pollInterval = Value * 1000;
                                        break;
                                }
                                System.Diagnostics.Debug.WriteLine(
                                    String.Format("Poll interval {0}", pollInterval));

                                int countryCode = 16967; // GB
                                result = cctalk_RequestCountryScalingFactor(ref bus, slave,
                                         countryCode, ref scalingFactor, ref decimalPlaces, enc);

                                if (result != 0)
                                    throw new Exception("RequestCountryScalingFactor Failed");

                                System.Diagnostics.Debug.WriteLine(
                                    String.Format("Country Scaling = {0}, decimal places {1}",
                                        scalingFactor, decimalPlaces));

                                // Overide these, the NV9/NV10 may report 2 decimal places
                                // on a EUR machine with a £5 note fitted.  Labeller only
                                // prints whole numbers.
                                scalingFactor = 100;
                                decimalPlaces = 2;

                                UInt64 serialNumber = 0;
                                result = cctalk_RequestSerialNumber(ref bus, slave, ref serialNumber, enc);
                                if (result != 0)
                                    throw new Exception("RequestSerialNumber Failed");

                                System.Diagnostics.Debug.WriteLine(
                                    String.Format("SerialNumber = {0}", serialNumber));

                                // Positions are 1-based on the wire and 0-based in coinChannels. A
                                // failed ID request at any position aborts the whole step.
                                for (int i = 1; i <= 16; i++)
                                {
                                    byte[] identifier = new byte[100];
                                    result = cctalk_RequestBillID(ref bus, slave, i,
                                                    identifier, enc);

                                    if (result != 0)
                                        throw new Exception("RequestBillID Failed");

                                    count = 0;
                                    for (count = 0; count < identifier.Length; count++)
                                    {
                                        if (identifier[count] == 0)
                                            break;
                                    }

                                    string idstring = System.Text.Encoding.ASCII.GetString(
                                           identifier, 0, count);

                                    System.Diagnostics.Debug.WriteLine(
                                        String.Format("Coin position {0} is {1}", i, idstring));

                                    // Only 7-character IDs beginning "GB" are mapped. Characters 2
                                    // to 5 are parsed as the value and the last character is
                                    // ignored. For example, an ID of "GB0020A" gives 20, times 100
                                    // makes 2000, which matches an AcceptorItem whose Value is
                                    // 2000.
                                    if (idstring.Length == 7)
                                    {
                                        if (idstring.Substring(0, 2) == "GB")
                                        {
                                            int val;
                                            if (!int.TryParse(idstring.Substring(2, 4), out val))
                                                continue;

                                            val *= scalingFactor;
                                            // The first item with an equal value wins, and two
                                            // positions with the same value map to the same item
                                            // id.
                                            for (count = 0; count < this.AcceptorItems.Count; count++)
                                            {
                                                if (AcceptorItems[count].Value == val)
                                                {
                                                    coinChannels[i - 1].itemId = AcceptorItems[count].Id;
                                                    // Setting path to 0 while pathRequired takes the
                                                    // item's CashboxPath means any nonzero cashbox path
                                                    // is sent with ModifySorterPaths on the first Idle
                                                    // poll.
                                                    coinChannels[i - 1].path = 0;
                                                    coinChannels[i - 1].pathRequired = (byte)AcceptorItems[count].CashboxPath;
                                                    masterAcceptMask |= (1 << (i - 1));
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }

                                // This loop only logs the channels whose paths are still to be
                                // sent. The sending itself happens in Idle.
                                for (int i = 0; i < coinChannels.Length; i++)
                                {
                                    if (coinChannels[i].path != coinChannels[i].pathRequired)
                                    {
                                        System.Diagnostics.Debug.WriteLine(
                                            String.Format("Channel {0} path {1}",
                                                i + 1, coinChannels[i].pathRequired));
                                    }
                                }


                                // Mode 1 starts the device with escrow off. SetEscrowMode can add
                                // bit 2 later.
                                result = cctalk_ModifyBillOperatingMode(ref bus, slave, 1, enc);
                                if (result != 0)
                                    throw new Exception("ModifyBillOperatingMode Failed");

                                byte Operatingmode = 0;
                                result = cctalk_RequestBillOperatingMode(ref bus, slave,
                                            ref Operatingmode, enc);
                                if (result != 0)
                                    throw new Exception("RequestBillOperatingMode Failed");

                                System.Diagnostics.Debug.WriteLine(
                                    String.Format("RequestBillOperatingMode result {0}",
                                        Operatingmode));

                                cctalk_events ev;
                                ev = new cctalk_events();

                                result = cctalk_ReadBufferedBillEvents(ref bus, slave,
                                            ref ev, enc);
                                if (result != 0)
                                    throw new Exception("ReadBufferedBillEvents Failed");

                                // Seeding the counter here keeps Idle from reporting an event that
                                // was already buffered.
                                this.last_eventcount = ev.eventcount;

                                byte selector=0;

                                // Set up NV RC
                                if (this.DispenserItems.Count > 0)
                                {

                                    // Set up Vega featues
                                    Byte[] key = new Byte[8];
                                    Byte mc = 0;
                                    // The result is ignored. If the call fails, mc stays 0 and is
                                    // compared as such below.
                                    result = cctalk_Vega_RequestVariableSet(ref bus, slave,
                                                    selector, ref key, ref mc, enc);
                                    
                                    int value = DispenserItems[0].Value;
                                    foreach (AcceptorItem i in this.AcceptorItems)
                                    {
                                        if (i.Value == value)
                                        {
                                            rc_itemId = i.Id;
                                            break;
                                        }
                                    }

                                    // The recycler item is rewritten only when it differs from the
                                    // device's value. A failure sets Fatal, and the break leaves
                                    // the switch before Initialized.
                                    if (rc_itemId != mc)
                                    {
                                        result = cctalk_Vega_ModifyVariableMCSet(ref bus, slave,
                                                        selector, (byte)rc_itemId, enc);
                                        if (result != 0)
                                        {
                                            System.Diagnostics.Debug.WriteLine(
                                                            String.Format("Changing Item Id result is {0}",
                                                            result));
                                            nextTick = Environment.TickCount;
                                            UpdateStatus(DeviceStatus.Fatal,
                                                            "Cannot configure recycler - try emptying first");
                                            break;
                                        }
                                    }

                                   
                                    if (DispenserItems[0].ItemStore != null)                                           
                                    {
                                        rc_max_bills_in_recycler = DispenserItems[0].ItemStore.MaxItems;
                                    }
                                    else
                                    {
                                        rc_max_bills_in_recycler = 0;
                                    }

                                    // The result of setting the capacity is ignored, as is the
                                    // enable call below.
                                    result = cctalk_Vega_ModifyRCCount(ref bus, slave,
                                                selector, (byte)rc_max_bills_in_recycler, enc);

                                    result = cctalk_Vega_EnableVegaRc(ref bus, slave, 0xa5, enc);
                                    System.Diagnostics.Debug.WriteLine(
                                                String.Format("EnableVegaRc result is {0}", result));

                                    byte flag = 0, eventcnt = 0, remaincnt = 0, paidcnt = 0,
                                                unpaidcnt = 0, storedcnt = 0, storecnt = 0;

                                    result = cctalk_Vega_RequestVegaRcStatus(ref bus, slave, selector,
                                                ref flag, ref eventcnt, ref remaincnt, ref paidcnt,
                                                ref unpaidcnt, ref storedcnt, ref storecnt, enc);

                                    // last_rceventcount is only seeded here from the recycler's
                                    // event counter.
                                    if (result == 0)
                                    {
                                        this.last_rceventcount = eventcnt;
                                    }

                                    UInt32 ncurrent = 0;
                                    result = cctalk_Vega_RequestCurrentCount(ref bus, slave, selector,
                                                ref ncurrent, enc);

                                    if (result == 0)
                                    {
                                        // This is just for state on startup
                                        // We assume rc_num_bills_in_recycler is correct otherwise
                                        rc_num_bills_in_recycler = (int)ncurrent;
                                        if (DispenserItems[0].ItemStore != null)
                                            DispenserItems[0].ItemStore.NumItems = rc_num_bills_in_recycler;
                                    }

                                }
                                else
                                {
                                    // With no dispenser items, the recycler is disabled and its
                                    // item is set to 0. A failure there also ends in Fatal.
                                    result = cctalk_Vega_EnableVegaRc(ref bus, slave,
                                                 0x00, enc);
                                    result = cctalk_Vega_ModifyVariableMCSet(ref bus, slave,
                                                    selector, 0, enc);
                                    if (result != 0)
                                    {
                                        System.Diagnostics.Debug.WriteLine(
                                                            String.Format("Changing Item Id result is {0}",
                                                            result));
                                        nextTick = Environment.TickCount;
                                        UpdateStatus(DeviceStatus.Fatal,
                                                        "Failed to configure recycler...try emptying first");
                                        break;
                                    }
                                }

                                // The next Pump runs Initialized right away, because nextTick was
                                // set to now at the start of this step.
                                UpdateStatus(DeviceStatus.Initialized, String.Empty);
                                break;
                            }

                        case DeviceStatus.Initialized:
                            // Until Enable is called, this state is rechecked every 2 s through
                            // the default deadline.
                            if (enabled)
                            {
                                failCount = 0;

                                nextTick = Environment.TickCount;

                                // Master inhibit 1 is sent before Idle. The per-channel mask
                                // follows on the first Idle poll.
                                result = cctalk_ModifyMasterInhibitStatus(ref bus, slave, 1, enc);
                                if (result != 0)
                                    throw new Exception("ModifyMasterInhibitStatus Failed");

                                UpdateStatus(DeviceStatus.Idle, String.Empty);
                            }
                            break;

                        case DeviceStatus.Idle:
                            {
                                // The next poll is scheduled pollInterval ms ahead, before any bus
                                // traffic, so a later break still keeps this schedule.
                                nextTick = Environment.TickCount + pollInterval;

                                int mask = 0;
                                bool maskchanged = false;

                                // Mapped channels set bit n in the mask when enabled. For example,
                                // channels 1 and 3 enabled give mask 5, so inhibit1 is 5 and
                                // inhibit2 is 0. Channel 10 enabled sets bit 9, which is 512, so
                                // inhibit2 gets 2.
                                for (int n = 0; n < 16; n++)
                                {
                                    if (coinChannels[n].itemId > 0)
                                    {
                                        if (coinChannels[n].enable != coinChannels[n].enableRequired)
                                        {
                                            maskchanged = true;

                                            coinChannels[n].enable = coinChannels[n].enableRequired;
                                        }

                                        if (coinChannels[n].enable > 0)
                                            mask |= (1 << n);

                                        if (coinChannels[n].path != coinChannels[n].pathRequired)
                                        {
                                            int path = coinChannels[n].pathRequired;

                                            // The result is ignored, and the path is recorded as
                                            // sent either way, so a failed send is not repeated.
                                            result = cctalk_ModifySorterPaths(ref bus, slave,
                                                    170, (byte)(n + 1), (ulong)path, enc);

                                            coinChannels[n].path = path;
                                        }
                                    }
                                }

                                if (maskchanged)
                                {
                                    // Channels that were never mapped from a bill ID are cleared
                                    // from the mask before it is sent.
                                    mask &= masterAcceptMask;

                                    byte inhibit1 = (byte)(mask & 0xFF);
                                    byte inhibit2 = (byte)((mask >> 8) & 0xFF);

                                    result = cctalk_ModifyInhibitStatus(ref bus, slave,
                                                    inhibit1, inhibit2, enc);
                                }

                                cctalk_events ev;
                                ev = new cctalk_events();

                                result = cctalk_ReadBufferedBillEvents(ref bus, slave,
                                            ref ev, enc);

                                // The first four failures in a row only end this poll, which also
                                // skips escrow routing and the payout check. The fifth throws.
                                if (result != 0)
                                {
                                    this.failCount++;
                                    if (this.failCount < 5)
                                        break;
                                    else
                                        throw new Exception("ReadBufferedBillEvents Failed");
                                }

                                failCount = 0;

                                // Only slot 0 is read when the counter changes, whatever the size
                                // of the jump.
                                if (ev.eventcount != last_eventcount)
                                {
                                    last_eventcount = ev.eventcount;

                                    int channel = ev.resulttype[0];

                                    // Channel values outside 1 to 16 are ignored, and the counter
                                    // is still updated.
                                    if (channel > 0 && channel <= coinChannels.Length)
                                    {
                                        int itemId = coinChannels[channel - 1].itemId;
                                        int path = ev.result[0];

                                        // Path 1 reports an escrowed note. The wait for a decision
                                        // starts even when no item matches the channel, so
                                        // AcceptItem or ReturnItem can still route it.
                                        if (path == 1)
                                        {
                                            if (this.ItemEscrowed != null)
                                            {
                                                this.waitingForEscrowDecision = true;
                                                this.gotEscrowDecision = false;
                                                this.escrowDecision = 0;

                                                AcceptorItem item = null;
                                                foreach (AcceptorItem i in this.AcceptorItems)
                                                {
                                                    if (i.Id == itemId)
                                                    {
                                                        item = i;
                                                        break;
                                                    }
                                                }

                                                if (item != null)
                                                {
                                                    ItemEscrowedArgs args = new ItemEscrowedArgs(this, itemId);

                                                    args.Type = AcceptorItemType.Note;
                                                    args.Value = item.Value;
                                                    args.Path = path;

                                                    this.ItemEscrowed(this, args);
                                                }
                                            }
                                        }
                                        // Any other path?
                                        else if (path == 0)
                                        {
                                            // Accepted to Stacker
                                            if (this.ItemAccepted!=null)
                                            {
                                                // Increment count if appropriate
                                                if (itemId == rc_itemId)
                                                {
                                                    // A recyclable note is counted into the recycler
                                                    // only while there is room. It is then treated as
                                                    // path 1. For example, with a capacity of 30 and a
                                                    // count of 29, the next note makes 30 and goes to
                                                    // path 1, while the note after that stays on path 0.
                                                    if (rc_num_bills_in_recycler < rc_max_bills_in_recycler)
                                                    {
                                                        rc_num_bills_in_recycler++;
                                                        path = 1;
                                                    }
                                                }

                                                AcceptorItem item = null;
                                                foreach (AcceptorItem i in this.AcceptorItems)
                                                {
                                                    if (i.Id == itemId)
                                                    {
                                                        item = i;
                                                        break;
                                                    }
                                                }

                                                // The dispenser store gets the full recycler count
                                                // when the path matches the item's DispenserPath.
                                                // Otherwise the cashbox store is incremented by one.
                                                if (item != null)
                                                {
                                                    // it is in the path to the recycler
                                                    if (path == item.DispenserPath)
                                                    {
                                                        if (item.DispenserItemStore != null)
                                                        {
                                                            item.DispenserItemStore.NumItems = rc_num_bills_in_recycler;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        item.CashboxItemStore.NumItems++;
                                                    }

                                                    if (this.ItemAccepted != null)
                                                    {
                                                        ItemAcceptedArgs args = new ItemAcceptedArgs(this, itemId);

                                                        args.Type = AcceptorItemType.Note;
                                                        args.Value = item.Value;
                                                        args.Path = path;

                                                        this.ItemAccepted(this, args);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (waitingForEscrowDecision && gotEscrowDecision)
                                {
                                    // Routing is sent only on a poll that brings no new event: 1
                                    // accepts the held note and 0 returns it. A failure throws, so
                                    // the status becomes Fatal.
                                    waitingForEscrowDecision = false;

                                    byte errorCode = 0;

                                    result = cctalk_RouteBill(ref bus, slave,
                                            escrowDecision, ref errorCode, enc);

                                    if (result != 0)
                                        throw new Exception(String.Format("{0} failed with code {1}", "cctalk_RouteBill", result));
                                }

                                // paying is set by Dispense on another thread and checked at the
                                // end of each Idle poll that got past the event read. An
                                // itemstopay of 9999 selects a dump, and any other value selects a
                                // payout.
                                if (this.paying)
                                {
                                    if (this.itemstopay == 9999)
                                        this.UpdateStatus(DeviceStatus.Dump, String.Empty);
                                    else
                                        this.UpdateStatus(DeviceStatus.Dispense, String.Empty);

                                    nextTick = Environment.TickCount;
                                    break;
                                }

                                break;
                            }

                        // billcnt is the note count that Dispense checked to be between 0 and 255.
                        // The sec bytes are passed to the call unchanged.
                        case DeviceStatus.Dispense:
                            {
                                Byte[] sec = new Byte[] {0x30, 0x30, 0x30, 0x30, 0x30,
                                                         0x30, 0x30, 0x30};
                                byte billcnt = (byte)this.itemstopay;
                                byte eventcount = 0;
                                result = cctalk_Vega_DispenseVegaRc(ref bus, slave,
                                    0, sec, billcnt, ref eventcount, enc);
                   
                                // When the payout cannot start, the status is read only to update
                                // empty. paying is cleared with paid still 0, so Dispense reports
                                // failure unless no notes were asked for.
                                if (result != 0)
                                {
                                    System.Diagnostics.Debug.WriteLine(
                                        String.Format("DispenseVega result is {0}", result));


                                    // Get state to update empty
                                    byte flag = 0, remaincnt = 0, paidcnt = 0,
                                        unpaidcnt = 0, storedcnt = 0, storecnt = 0;

                                    result = cctalk_Vega_RequestVegaRcStatus(ref bus, slave, 0,
                                        ref flag, ref eventcount, ref remaincnt, ref paidcnt,
                                        ref unpaidcnt, ref storedcnt, ref storecnt, enc);
                                    if (result != 0)
                                        throw new Exception("RequestVegaRcStatus Failed");

                                    System.Diagnostics.Debug.WriteLine(
                                        String.Format("VegaStatus {0}:{1}:{2}:{3}:{4}:{5}:{6}",
                                        flag, eventcount, remaincnt, paidcnt,
                                        unpaidcnt, storedcnt, storecnt));
                                
                                    // empty?
                                    if ((flag & 0x4) != 0)
                                        this.empty = true;

                                    this.paying = false;
                                    nextTick = Environment.TickCount;
                                    UpdateStatus(DeviceStatus.Idle, String.Empty);
                                    break;
                                }

                                // A started payout is followed every 500 ms in Dispensing.
                                nextTick = Environment.TickCount + 500;
                                UpdateStatus(DeviceStatus.Dispensing, String.Empty);
                                break;
                            }

                        case DeviceStatus.Dispensing:
                            {
                                // Progress is polled every 500 ms, and a failed status read
                                // throws, so the status becomes Fatal.
                                nextTick = Environment.TickCount + 500;

                                byte flag = 0, eventcnt = 0, remaincnt = 0, paidcnt = 0,
                                    unpaidcnt = 0, storedcnt = 0, storecnt = 0;

                                result = cctalk_Vega_RequestVegaRcStatus(ref bus, slave,
                                                    0, ref flag, ref eventcnt, ref remaincnt, 
                                                    ref paidcnt, ref unpaidcnt,
                                                    ref storedcnt, ref storecnt, enc);
                                if (result != 0)
                                    throw new Exception("RequestVegaRcStatus Failed");

                                // paidcnt is cumulative, so the loop catches paid up one note at a
                                // time. For example, paidcnt 3 with paid 1 raises two
                                // ItemDispensed events and lowers the recycler count by 2, not
                                // below 0.
                                while (paid < paidcnt)
                                {
                                    this.paid++;
                                    if (this.rc_num_bills_in_recycler > 0)
                                        this.rc_num_bills_in_recycler--;
                                    DispenserItem item = null;
                                    foreach (DispenserItem i in this.DispenserItems)
                                    {
                                        if (i.Id == rc_itemId)
                                        {
                                            item = i;
                                            break;
                                        }
                                    }

                                    // Events are raised only when a DispenserItem has the same Id
                                    // as rc_itemId, which comes from the acceptor items.
                                    if (item != null)
                                    {
                                        item.ItemStore.NumItems = this.rc_num_bills_in_recycler;

                                        if (this.ItemDispensed != null)
                                        {
                                            ItemDispensedArgs args = new ItemDispensedArgs(
                                                this, item.Id);

                                            this.ItemDispensed(this, args);
                                        }
                                    }
                                }

                                // The payout is still running while remaincnt is nonzero, so this
                                // state repeats.
                                if (remaincnt != 0)
                                    break;

                                // empty?
                                if ((flag & 0x4) != 0)
                                    this.empty = true;
                                
                                System.Diagnostics.Debug.WriteLine(
                                    "Do we think we are empty? " + empty.ToString());
                                System.Diagnostics.Debug.WriteLine(
                                    String.Format("VegaStatus {0}:{1}:{2}:{3}:{4}:{5}:{6}",
                                    flag, eventcnt, remaincnt, paidcnt,
                                    unpaidcnt, storedcnt, storecnt));

                                // Clearing paying releases the waiting Dispense call, which then
                                // compares paid with the number of notes it asked for.
                                this.paying = false;
                                nextTick = Environment.TickCount;
                                UpdateStatus(DeviceStatus.Idle, String.Empty);
                                break;
                            }

                        // If the dump request fails, the state goes straight back to Idle with
                        // paid still 0, so Dispense reports 0 items dumped.
                        case DeviceStatus.Dump:
                            {
                                byte eventcnt = 0;

                                result = cctalk_Vega_RequestStoreToVegaBox(ref bus, slave,
                                            0, ref eventcnt, enc);

                                if (result != 0)
                                {
                                    this.paying = false;
                                    nextTick = Environment.TickCount;
                                    UpdateStatus(DeviceStatus.Idle, String.Empty);
                                    break;
                                }

                                nextTick = Environment.TickCount + 500;
                                UpdateStatus(DeviceStatus.Dumping, String.Empty);
                                break;
                            }

                        case DeviceStatus.Dumping:
                            {
                                // The dump is followed every 500 ms until remaincnt reaches 0.
                                nextTick = Environment.TickCount + 500;

                                byte flag = 0, eventcnt = 0, remaincnt = 0, paidcnt = 0,
                                    unpaidcnt = 0, storedcnt = 0, storecnt = 0;

                                result = cctalk_Vega_RequestVegaRcStatus(ref bus, slave,
                                                    0, ref flag, ref eventcnt, ref remaincnt, 
                                                    ref paidcnt, ref unpaidcnt,
                                                    ref storedcnt, ref storecnt, enc);
                                if (result != 0)
                                    throw new Exception("RequestVegaRcStatus Failed");

                                if (remaincnt != 0)
                                    break;
                                                                
                                // For a dump, paid holds the device's stored count, which Dispense
                                // reports as the number of items dumped.
                                this.paid = storedcnt;

                                DispenserItem item = null;
                                foreach (DispenserItem i in this.DispenserItems)
                                {
                                    if (i.Id == rc_itemId)
                                    {
                                        item = i;
                                        break;
                                    }
                                }

                                UInt32 ncurrent = 0;
                                result = cctalk_Vega_RequestCurrentCount(ref bus, slave,
                                    0, ref ncurrent, enc);

                                // The recycler count is reloaded from the device. If the read
                                // fails, the host count is left as it was.
                                if (result == 0)
                                {
                                    this.rc_num_bills_in_recycler = (int)ncurrent;
                                    if (item != null)
                                    {
                                        item.ItemStore.NumItems = this.rc_num_bills_in_recycler;
                                    }
                                }

                                this.paying = false;
                                nextTick = Environment.TickCount;
                                UpdateStatus(DeviceStatus.Idle, String.Empty);
                                break;
                            }

                        // Stopping becomes Stopped on the next due step, which is at least 2 s
                        // after the last one because of the default deadline.
                        case DeviceStatus.Stopping:
                            nextTick = Environment.TickCount + 100;
                            UpdateStatus(DeviceStatus.Stopped, String.Empty);
                            break;

                        case DeviceStatus.Fatal:
                            // Fatal only re-arms itself every 10 s. The device leaves Fatal
                            // through SetEncryptionKey, which moves it to Starting, or through
                            // Stop.
                            nextTick = Environment.TickCount + 10000;
                            break;

                        case DeviceStatus.Missing:
                           
                            // Initialization is retried only if the device has been enabled.
                            if (this.enabled)
                                this.UpdateStatus(DeviceStatus.Initializing, "Initialize after missing");
                            break;
                    } /// switch
                }
            }
            catch (Exception ex)
            {
                // Every exception in a step ends up here. A Dispense call waiting on another
                // thread stops waiting through its IsStoppedOrFatal check and reports the payout
                // as interrupted.
                UpdateStatus(DeviceStatus.Fatal, ex.Message);
            }
        }

        #region Implementation necessary for 'smart'

        public void ConfigureItemEnable(int id, bool enable)
        {
        }

        /// <summary>
        /// Has an effect only while an escrowed note is waiting. The next Idle poll with no new
        /// event sends route 1.
        /// </summary>
        public void AcceptItem()
        {
            if (this.waitingForEscrowDecision)
            {
                this.escrowDecision = 1;
                this.gotEscrowDecision = true;
            }
        }

        /// <summary>
        /// Sends route 0 on the next quiet Idle poll, under the same conditions as AcceptItem.
        /// </summary>
        public void ReturnItem()
        {
            if (this.waitingForEscrowDecision)
            {
                this.escrowDecision = 0;
                this.gotEscrowDecision = true;
            }
        }

        public void SetTicketValue(decimal value)
        {
        }

        #endregion

        /// <summary>
        /// Prints each field and data byte as two-digit hex in brackets. For example, slave 40,
        /// length 1, host 1, header 20 and data {0} give "[0x28] [0x01] [0x01] [0x14] [0x00] ". It
        /// reads msg.length bytes from msg.data.
        /// </summary>
        static string msg2String(cctalk_Message msg)
        {
            string s = "";

            s += "[0x" + String.Format("{0:X2}", msg.slaveaddress) + "] ";
            s += "[0x" + String.Format("{0:X2}", msg.length) + "] ";
            s += "[0x" + String.Format("{0:X2}", msg.hostaddress) + "] ";
            s += "[0x" + String.Format("{0:X2}", msg.header) + "] ";

            for (int i = 0; i < msg.length; i++)
            {
                s += "[0x" + String.Format("{0:X2}", msg.data[i]) + "] ";
            }

            return s;
        }


        /// <summary>
        /// Builds a header-20 request from host 1 to address 40 with one zero data byte and returns
        /// the native result code. A 256-byte reply buffer is supplied.
        /// </summary>
        int cctalk_RCRequestExpandedStatus(ref IntPtr bus,
            int slave, int encryption)
        {

            Byte[] data = new Byte[1];

            // Build the request header
            cctalk_Message send_message = new cctalk_Message();
            send_message.header = 20;     // Expanded Status Request
            send_message.data = data;
            send_message.length = data.Length;
            send_message.slaveaddress = 40;
            send_message.hostaddress = 1;

            cctalk_Message reply_message = new cctalk_Message();
            reply_message.data = new Byte[256];

            int retval = cctalk_RawSend(ref bus, send_message, reply_message, encryption);
            return retval;
        }




        #endregion
        #region IDispenser Members

        public List<DispenserItem> DispenserItems
        {
            get;
            set;
        }

        /// <summary>
        /// Only the first dispenser item is used by Initializing and DetermineDispensability.
        /// </summary>
        public DispenserItem CreateDispenserItem(DispenserItemType type, int id, int value, IItemStore itemStore)
        {
            DispenserItem ret = new DispenserItem(type, id, value, itemStore);
            this.DispenserItems.Add(ret);
            return ret;
        }

        /// <summary>
        /// Blocks until the pump thread clears paying, or the device goes Fatal or is stopped. It
        /// must not be called on the thread that calls Pump, or it never returns.
        /// </summary>
        public DispenseResult Dispense(DispenseArgs dispenseArgs)
        {
            // Any failure below becomes an unsuccessful result with the exception message, not a
            // thrown exception.
            DispenseResult dispenseResult = new DispenseResult();
            // Records that this call passed the already-paying check. The finally block then
            // clears paying only for the call that owns the payout, and a refused second call
            // leaves the running one alone.
            bool claimed = false;

            try
            {
                if (this.paying)
                    throw new Exception("Already paying");

                claimed = true;

                // A payout needs the Idle state, so it cannot start during initialization or while
                // another payout or dump is running.
                if (!this.IsUsable())
                    throw new Exception("Device not ready");

                DispenserItem dispenseItem = null;
                foreach (DispenserItem item in DispenserItems)
                {
                    if (dispenseArgs.itemId == item.Id)
                    {
                        dispenseItem = item;
                        break;
                    }
                }

                if (dispenseItem == null)
                    throw new Exception(
                            String.Format("Unable to find itemId {0}", dispenseArgs.itemId));

                // Dispense X items
                int num = (int)dispenseArgs.Data;
                // 9999 asks for a dump of the whole recycler. Any other value is an amount turned
                // into whole notes by integer division; for example, 4500 with a note Value of
                // 2000 gives 2 notes and the 500 is not paid. Data has to hold a boxed int, or the
                // cast throws.
                if (num != 9999)
                {
                    // Dispense V pennies

                    num /= dispenseItem.Value;

                    // The limit of 255 follows from the note count being sent as a byte.
                    if (num > 255)
                        throw new Exception(
                            String.Format("ItemsToPay too large: {0}", num));

                    if (num < 0)
                        throw new Exception(
                            String.Format("ItemsToPay invalid: {0}", num));
                }

                // paid and empty are reset before paying is set, so the pump thread never acts on
                // a previous result.
                this.paid = 0;
                this.empty = false;
                this.itemstopay = num;
                this.paying = true;
                // Setting nextTick to now makes the next Pump run the Idle poll at once and see
                // paying.
                nextTick = Environment.TickCount;
                int t1 = Environment.TickCount;

                // wait
                while (paying && !this.IsStoppedOrFatal())
                {
                    // The pump thread does the work. This thread only checks every 100 ms.
                    Thread.Sleep(100);
                }

                // If paying is still set, the loop ended because the device stopped or went Fatal
                // during the payout.
                if (paying)
                    throw new Exception("Payout interrupted");

                dispenseResult.Empty = empty;

                // A dump succeeds once it ends; a payout only when every note asked for was paid.
                if (num != 9999)
                {

                    // For example, asking for 3 notes and getting 2 gives Success false.
                    if (this.paid != num)
                    {
                        dispenseResult.Success = false;
                        dispenseResult.ResultText = "TBA"; 
                    }
                    else
                    {
                        dispenseResult.Success = true;
                        dispenseResult.ResultText = "OK";
                    }
                }
                else
                {
                    // A dump counts as successful whenever it ends, reporting paid as the count of
                    // stored items.
                    dispenseResult.Success = true;
                    dispenseResult.ResultText = String.Format("Dumped {0} items", this.paid);
                }
            }
            catch (Exception ex)
            {
                // Covers refusals such as a busy or unready device, an unknown item or an
                // out-of-range count, with the exception message as the result text.
                dispenseResult.Success = false;
                dispenseResult.ResultText = "Exception: " + ex.Message;
            }
            finally
            {
                // Clears paying, once this call has claimed it, even when an exception was thrown,
                // so the next request is not refused as already paying.
                if (claimed)
                    this.paying = false;
            }
          

            return dispenseResult;

        }


        /// <summary>
        /// itemId is ignored because the class manages a single recycler.
        /// </summary>
        public int GetMaxItems(int itemId)
        {
            return this.rc_max_bills_in_recycler;
        }

        public int GetNumItems(int itemId)
        {
            return this.rc_num_bills_in_recycler;
        }

        public void SetNumItems(int itemId, int nitems)
        {
            // NV Recyclers don't need the manager to do stuff like this
        }

        /// <summary>
        /// Returns the smaller of the recycler's total value and the request rounded down to whole
        /// notes. For example, with Value 2000, 3 notes held and a request of 4500, the result is
        /// min(6000, 4000) = 4000, which is dispensable. A request of 1500 gives 0, which is not.
        /// </summary>
        public DispensabilityResult DetermineDispensability(object dispensabilityObject)
        {
            if (dispensabilityObject is int)
            {
                int maxvalue = Int32.MinValue;

                int value = (int)dispensabilityObject;
 
                // What the notes in the NV Recycler cover, up to the request in whole notes.

                maxvalue = Math.Min(DispenserItems[0].Value * this.rc_num_bills_in_recycler, value / DispenserItems[0].Value * DispenserItems[0].Value);

                return new DispensabilityResult
                {
                    IsDispensable = (maxvalue > 0),
                    DispensableValue = maxvalue
                };
            }
            else
            {
                // Anything other than a boxed int is answered with only an error text.
                return new DispensabilityResult
                {
                    ResultText = "Invalid parameter"
                };
            }
        }


        #endregion

        private int addressScan;

        /// <summary>
        /// Filled by the native call in Starting. Only command_level is read.
        /// </summary>
        private cctalk_encryption_support encryptionSupport;

        /// <summary>
        /// Written and read by both the Dispense caller's thread and the pump thread, together with
        /// paid, itemstopay and empty. These four fields carry the payout handshake.
        /// </summary>
        private bool paying;
        /// <summary>
        /// During a payout, the number of notes paid so far; after a dump, the device's stored
        /// count.
        /// </summary>
        private int paid;
        /// <summary>
        /// A note count from 0 to 255, or 9999 to select a dump.
        /// </summary>
        private int itemstopay;
        /// <summary>
        /// Set when status flag bit 0x4 is seen in Dispense or Dispensing, and cleared at the start
        /// of each Dispense call.
        /// </summary>
        private bool empty;
    }

}
