/*
 * Owns the unit's hardware devices and drives them all from one background thread. CreateDevice
 * builds each device from a model value and appends it to a shared list. It also hooks the
 * device's accept, escrow, dispense and input events so that this class raises them again.
 * RemoveSoftDevices later disposes of the acceptors and dispensers and drops them from the list.
 * Calls must come in order: Initialize, then CreateDevice for each device, then Start, which runs
 * a thread that starts the listed devices, pumps them under devicesLock with a pause of up to 50
 * ms between rounds until Stop, and then stops them. The IIO methods send dispense, counter and
 * output requests to the device each one concerns, mostly the stored output interfacer and meter.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Security.Cryptography;

using Telririx.Unit.Shell.Interfaces;
using Telririx.Unit.Library;
using Telririx.Unit.Devices;

#endregion

namespace Telririx.Unit.IO.Manager
{
    /// <summary>
    /// A single instance holds both the device list and the pump thread. CreateDevice and
    /// RemoveSoftDevices therefore compete with that thread for the list through devicesLock.
    /// </summary>
    public class IOManager : IIO
    {
        #region Member_Variables

        /// <summary>
        /// Held by the pump loop, by CreateDevice and by the removal step of RemoveSoftDevices, so
        /// the list is never changed while the pump thread is going through it; List&lt;T&gt; would
        /// throw from the enumeration if it were.
        /// </summary>
        private object devicesLock = new object();

        string varsRoot;

        // Enable event logging.
        Logger logger;

        // The I/O manager thread, used to handle scheduled device pump routines
        Thread ioThread;

        /// <summary>
        /// Set by Start and cleared by Stop. The pump loop checks it once per round, so clearing it
        /// ends the loop after the current round. It is volatile so the pump thread sees the write
        /// without a lock.
        /// </summary>
        volatile bool run;
        /// <summary>
        /// Stays true from Start until IOThread has stopped the devices and is about to exit. Stop
        /// spins on it, which is why IOThread clears it on both the normal path and the exception
        /// path.
        /// </summary>
        volatile bool running;

        // A signal used to wait between device pump call-outs.
        ManualResetEvent waitSignal;

        // All devices are stored in this List
        List<IDevice> devices;

        // The interval waited between device pump thread calls (ms)
        const int UpdateInterval = 50;

        /// <summary>
        /// Holds the last input bits reported by an interfacer's InputsChanged event. GetInputs
        /// returns it unchanged, and Initialize resets it to 0.
        /// </summary>
        uint inputsState;

        // Default interfacer device for output control
        IDevice outputDevice;

        /// <summary>
        /// Set only by the PAYLINK_METER case of CreateDevice. CounterAdd and GetCounterValue check
        /// its model before they cast it to PaylinkMeter.
        /// </summary>
        IMeter meterDevice;

        #endregion

        #region Event_Declarations

        /// <summary>
        /// Raised by the private forwarding handlers below, with the originating device as sender
        /// and its args passed through unchanged.
        /// </summary>
        public event ItemAcceptedHandler ItemAccepted;
        public event ItemEscrowedHandler ItemEscrowed;
        public event ItemDispensedHandler ItemDispensed;
        public event InputsChangedHandler InputsChanged;

        // Events
        public event EventHandler StatusChanged;
        public event EventHandler CoinAcceptorFound;
        public event EventHandler NoteAcceptorFound;
        public event EventHandler CoinDispenserFound;
        public event CashInHandler CashInserted;
        public event CashOutHandler CashDispensed;
        public event PayCompletedHandler PayCompleted;
        public event ExceptionHandler ExceptionOccurred;
        public event CoinAcceptorStatusHandler CoinAcceptorStatusChanged;
        public event CoinDispenserStatusHandler CoinDispenserStatusChanged;
        public event NoteAcceptorStatusHandler NoteAcceptorStatusChanged;
        public event CoinRejectedHandler CoinRejected;
        public event NoteRejectedHandler NoteRejected;

        #endregion

        #region Properties

        /// <summary>
        /// Returns the same list the pump thread iterates, not a copy.
        /// </summary>
        public List<IDevice> Devices
        {
            get { return devices; }
        }


        /// <summary>
        /// Interface link to the parent IOHost
        /// </summary>
        public IIOHost IOHost { get; set; }

        #endregion

        #region Public_Methods

        /// <summary>
        /// Must run before Start or CreateDevice, because it creates the wait signal and the empty
        /// device list that both depend on. Calling it again replaces the list with a new empty
        /// one.
        /// </summary>
        public void Initialize(string varsRoot)
        {           
            this.varsRoot = varsRoot;
            logger = new Logger();
            waitSignal = new ManualResetEvent(false);
            devices = new List<IDevice>();
            inputsState = 0;
        }

        /// <summary>
        /// Call Stop first. This closes the wait signal and sets it to null, so Start or Stop would
        /// then fail at the signal until Initialize runs again. The devices themselves are not
        /// disposed here.
        /// </summary>
        public void Dispose()
        {
            waitSignal.Close();
            waitSignal = null;
        }

        /// <summary>
        /// Does nothing while ioThread already holds a thread. Both flags are raised before the
        /// thread starts, so a Stop issued straight away still finds running true and waits for the
        /// thread to exit.
        /// </summary>
        public void Start()
        {
            if (ioThread == null)
            {
                run = true;
                running = true;

                // Clears the Set left by the previous Stop. Without this, the new thread's WaitOne
                // would return at once and the loop would pump with no pause.
                waitSignal.Reset();

                // A new Thread is a foreground thread by default, so it keeps the process alive
                // until Stop ends it.
                ioThread = new Thread(new ThreadStart(IOThread));
                ioThread.Start();
            }
        }

        /// <summary>
        /// Blocks the caller until the pump thread has finished, including the devices' Stop calls.
        /// </summary>
        public void Stop()
        {
            if (ioThread != null)
            {
                run = false;
                // Wakes the pump thread from its wait so it sees run as false without sitting out
                // the rest of the 50 ms interval.
                waitSignal.Set();

                // Spins on the volatile flag instead of joining the thread; it returns once
                // IOThread sets running to false.
                while (running)
                {
                }

                // Cleared only after the thread is done, so a later Start can create a new thread.
                ioThread = null;
            }
        }

        /// <summary>
        /// Body of the pump thread in three phases: start the devices, run the pump loop, stop the
        /// devices. Each phase goes through the device list in order.
        /// </summary>
        void IOThread()
        {
            try
            {
                // Startup the devices
                foreach (IDevice device in devices)
                {
                    // Devices start outside devicesLock, in list order. If one throws, the
                    // remaining starts, the whole loop and all the stops are skipped, and control
                    // lands in the outer catch.
                    device.Start();
                }

                while (run)
                {
                    try
                    {
                        // Holding the lock for a whole round stops CreateDevice and
                        // RemoveSoftDevices from changing the list until every device has been
                        // pumped once.
                        lock (devicesLock)
                        {
                            foreach (IDevice device in devices)
                                device.Pump();
                        }

                        // Waits outside the lock, so devices can be created and removed between
                        // rounds; it returns early only when Stop sets the signal. With a 50 ms
                        // interval and fast pumps, each device is pumped at most about 20 times a
                        // second.
                        waitSignal.WaitOne(UpdateInterval);
                    }
                    catch (Exception ex)
                    {
                        // A failure in any device's Pump is only traced and the loop moves on to
                        // the next round. Devices after the failing one miss that round.
                        Trace.WriteLine(ex.Message, "IOManager");
                    }
                }

                // Runs only after the loop exits normally. Devices are stopped in the same order
                // they were started.
                foreach (IDevice device in devices)
                {
                    device.Stop();
                }
            }
            catch (Exception ex)
            {
                // Catches failures from the start and stop phases. The thread still clears running
                // afterwards, so Stop does not wait forever.
                Trace.WriteLine(string.Format("Exception: {0}", 
                    ex.Message), "IOManager");
            }

            // Must be the last step, because Stop returns as soon as it sees this value.
            running = false;
        }

        /// <summary>
        /// Under devicesLock, builds the device for deviceModel, initializes it with an id, type,
        /// name, parent and configuration, appends it to the list and connects its events to this
        /// class's forwarding handlers. The id is the list length plus one at that moment, so with
        /// three devices listed the new one gets 4. A model with no case returns null and adds
        /// nothing.
        /// </summary>
        public IDevice CreateDevice(DeviceType deviceType, DeviceModel deviceModel, string name, IDevice parentDevice, object configuration)
        {
            Trace.WriteLine("CreateDevice " + name);

            IDevice device = null;

            // The lock also covers construction and Initialize, so a device's own setup runs while
            // the pump thread is kept off the list.
            lock (devicesLock)
            {
                Trace.WriteLine("CreateDevice.2");

                switch (deviceModel)
                {
                    // The interfacer cases (QXI200, PAYLINK, GWHPAYLINK, EFCO) also subscribe to
                    // input changes and each overwrites outputDevice, so when several are created
                    // the last one becomes the output target.
                    case DeviceModel.QXI200:
                        {
                            Qxi200 qxi200 = new Qxi200();
                            qxi200.Initialize(devices.Count + 1, DeviceType.INTERFACER, DeviceModel.QXI200, name, parentDevice, configuration);

                            device = qxi200;
                            devices.Add(device);

                            qxi200.InputsChanged += new InputsChangedHandler(interfacer_InputsChanged);

                            // Assume first interfacer is the default for directly driven outputs.
                            outputDevice = device;
                        }
                        break;

                    case DeviceModel.PAYLINK:
                        {
                            Paylink paylink = new Paylink();
                            paylink.Initialize(devices.Count + 1, DeviceType.INTERFACER, DeviceModel.PAYLINK, name, parentDevice, configuration);

                            device = paylink;
                            devices.Add(device);

                            paylink.InputsChanged += new InputsChangedHandler(interfacer_InputsChanged);

                            // Assume first interfacer is the default for directly driven outputs.
                            outputDevice = device;
                        }
                        break;

                    case DeviceModel.GWHPAYLINK:
                        {
                            GwhPaylink gwhPaylink = new GwhPaylink();
                            gwhPaylink.Initialize(devices.Count + 1, DeviceType.INTERFACER, DeviceModel.GWHPAYLINK, name, parentDevice, configuration);

                            device = gwhPaylink;
                            devices.Add(device);

                            gwhPaylink.InputsChanged += new InputsChangedHandler(interfacer_InputsChanged);

                            // Assume first interfacer is the default for directly driven outputs.
                            outputDevice = device;
                        }
                        break;


                    // Dispensers forward only ItemDispensed.
                    case DeviceModel.MCL_SCH3:
                        {
                            MclSch3 mclSch3 = new MclSch3();
                            mclSch3.Initialize(devices.Count + 1, DeviceType.DISPENSER, DeviceModel.MCL_SCH3, name, parentDevice, configuration);

                            device = mclSch3;
                            devices.Add(device);

                            ((IDispenser)mclSch3).ItemDispensed += new ItemDispensedHandler(dispenser_ItemDispensed);
                        }
                        break;

                    case DeviceModel.MCL_SR5I:
                        {
                            MclSr5i mclSr5i = new MclSr5i();
                            mclSr5i.Initialize(devices.Count + 1, DeviceType.ACCEPTOR, DeviceModel.MCL_SR5I, name, parentDevice, configuration);

                            device = mclSr5i;
                            if (device != null)
                            {
                                devices.Add(device);
                                ((IAcceptor)(object)device).ItemAccepted += new ItemAcceptedHandler(acceptor_ItemAccepted);
                            }
                        }
                        break;

                    // Coin acceptors forward only ItemAccepted.
                    case DeviceModel.PAYLINK_COINACCEPTOR:
                        {
                            PaylinkCoinAcceptor paylinkCoinAcceptor = new PaylinkCoinAcceptor();
                            paylinkCoinAcceptor.Initialize(devices.Count + 1, DeviceType.ACCEPTOR, DeviceModel.PAYLINK_COINACCEPTOR, name, parentDevice, configuration);

                            device = paylinkCoinAcceptor;
                            devices.Add(device);

                            ((IAcceptor)paylinkCoinAcceptor).ItemAccepted += new ItemAcceptedHandler(acceptor_ItemAccepted);
                        }
                        break;

                    case DeviceModel.PAYLINK_COINDISPENSER:
                        {
                            PaylinkCoinDispenser paylinkCoinDispenser = new PaylinkCoinDispenser();
                            paylinkCoinDispenser.Initialize(devices.Count + 1, DeviceType.DISPENSER, DeviceModel.PAYLINK_COINDISPENSER, name, parentDevice, configuration);

                            device = paylinkCoinDispenser;
                            devices.Add(device);

                            ((IDispenser)paylinkCoinDispenser).ItemDispensed += new ItemDispensedHandler(dispenser_ItemDispensed);
                        }
                        break;

                    case DeviceModel.PAYLINK_NOTEACCEPTOR:
                        {
                            // The note acceptor is built from the same class as the coin acceptor;
                            // only the model value given to Initialize differs.
                            PaylinkCoinAcceptor paylinkNoteAcceptor = new PaylinkCoinAcceptor();
                            paylinkNoteAcceptor.Initialize(devices.Count + 1, DeviceType.ACCEPTOR, DeviceModel.PAYLINK_NOTEACCEPTOR, name, parentDevice, configuration);

                            device = paylinkNoteAcceptor;
                            devices.Add(device);

                            ((IAcceptor)paylinkNoteAcceptor).ItemAccepted += new ItemAcceptedHandler(acceptor_ItemAccepted);
                        }
                        break;

                    // A recycler is registered as an ACCEPTOR but feeds both the accept and the
                    // dispense events, so RemoveSoftDevices drops it on either test.
                    case DeviceModel.PAYLINK_NOTERECYCLER:
                        {
                            PaylinkNoteRecycler paylinkNoteRecycler = new PaylinkNoteRecycler();
                            paylinkNoteRecycler.Initialize(devices.Count + 1, DeviceType.ACCEPTOR, DeviceModel.PAYLINK_NOTERECYCLER, name, parentDevice, configuration);

                            device = paylinkNoteRecycler;
                            devices.Add(device);

                            ((IAcceptor)paylinkNoteRecycler).ItemAccepted += new ItemAcceptedHandler(acceptor_ItemAccepted);
                            ((IDispenser)paylinkNoteRecycler).ItemDispensed += new ItemDispensedHandler(dispenser_ItemDispensed);
                        }
                        break;

                    case DeviceModel.GWHPAYLINK_COINACCEPTOR:
                        {
                            GwhPaylinkCoinAcceptor paylinkCoinAcceptor = new GwhPaylinkCoinAcceptor();
                            paylinkCoinAcceptor.Initialize(devices.Count + 1, DeviceType.ACCEPTOR, DeviceModel.GWHPAYLINK_COINACCEPTOR, name, parentDevice, configuration);

                            device = paylinkCoinAcceptor;
                            devices.Add(device);

                            ((IAcceptor)paylinkCoinAcceptor).ItemAccepted += new ItemAcceptedHandler(acceptor_ItemAccepted);
                        }
                        break;

                    case DeviceModel.GWHPAYLINK_COINDISPENSER:
                        {
                            GwhPaylinkCoinDispenser gwhPaylinkCoinDispenser = new GwhPaylinkCoinDispenser();
                            gwhPaylinkCoinDispenser.Initialize(devices.Count + 1, DeviceType.DISPENSER, DeviceModel.GWHPAYLINK_COINDISPENSER, name, parentDevice, configuration);

                            device = gwhPaylinkCoinDispenser;
                            devices.Add(device);

                            ((IDispenser)gwhPaylinkCoinDispenser).ItemDispensed += new ItemDispensedHandler(dispenser_ItemDispensed);
                        }
                        break;

                    case DeviceModel.GWHPAYLINK_NOTEACCEPTOR:
                        {
                            GwhPaylinkCoinAcceptor gwhPaylinkNoteAcceptor = new GwhPaylinkCoinAcceptor();
                            gwhPaylinkNoteAcceptor.Initialize(devices.Count + 1, DeviceType.ACCEPTOR, DeviceModel.GWHPAYLINK_NOTEACCEPTOR, name, parentDevice, configuration);

                            device = gwhPaylinkNoteAcceptor;
                            devices.Add(device);

                            ((IAcceptor)gwhPaylinkNoteAcceptor).ItemAccepted += new ItemAcceptedHandler(acceptor_ItemAccepted);
                        }
                        break;

                    case DeviceModel.GWHPAYLINK_NOTERECYCLER:
                        {
                            GwhPaylinkNoteRecycler gwhPaylinkNoteRecycler = new GwhPaylinkNoteRecycler();
                            gwhPaylinkNoteRecycler.Initialize(devices.Count + 1, DeviceType.ACCEPTOR, DeviceModel.GWHPAYLINK_NOTERECYCLER, name, parentDevice, configuration);

                            device = gwhPaylinkNoteRecycler;
                            devices.Add(device);

                            ((IAcceptor)gwhPaylinkNoteRecycler).ItemAccepted += new ItemAcceptedHandler(acceptor_ItemAccepted);
                            ((IDispenser)gwhPaylinkNoteRecycler).ItemDispensed += new ItemDispensedHandler(dispenser_ItemDispensed);
                        }
                        break;

                    // The COM and ccTalk interfacers get no event wiring here and never become
                    // outputDevice.
                    case DeviceModel.COMPORT:
                        {
                            ComInterfacer comInterfacer = new ComInterfacer();
                            comInterfacer.Initialize(devices.Count + 1, DeviceType.COM_INTERFACER, DeviceModel.COMPORT, name, parentDevice, configuration); 

                            device = comInterfacer;
                            devices.Add(device);
                        }
                        break;

                    case DeviceModel.CCTALK:
                        {
                            CctalkInterfacer cctalkInterfacer = new CctalkInterfacer();
                            cctalkInterfacer.Initialize(devices.Count + 1, DeviceType.CCTALK_INTERFACER, DeviceModel.CCTALK, name, parentDevice, configuration);

                            device = cctalkInterfacer;
                            devices.Add(device);
                        }
                        break;

                    case DeviceModel.ITL_NV11:
                        {
                            ItlNv11 itlNv11 = new ItlNv11();
                            itlNv11.Initialize(devices.Count + 1, DeviceType.ACCEPTOR, DeviceModel.ITL_NV11, name, parentDevice, configuration);

                            device = itlNv11;
                            devices.Add(device);

                            ((IAcceptor)itlNv11).ItemAccepted += new ItemAcceptedHandler(acceptor_ItemAccepted);
                            ((IDispenser)itlNv11).ItemDispensed += new ItemDispensedHandler(dispenser_ItemDispensed);
                        }
                        break;

                    // The meter is not a soft device that RemoveSoftDevices takes away, so a meter
                    // created again replaces the previous one in the list.
                    case DeviceModel.PAYLINK_METER:
                        {
                            PaylinkMeter paylinkMeter = new PaylinkMeter();
                            // The id is taken before the old meter is removed. With [interfacer,
                            // meter] listed, the new meter gets id 3 and the list becomes
                            // [interfacer, new meter].
                            paylinkMeter.Initialize(devices.Count + 1, DeviceType.METER, DeviceModel.PAYLINK_METER, name, parentDevice, configuration);

                            // For the first meter, meterDevice is null; List.Remove then finds
                            // nothing and returns false, so no null check is needed.
                            devices.Remove(meterDevice);
                            device = paylinkMeter;
                            devices.Add(device);

                            // The last meter created is the default meter.
                            meterDevice = paylinkMeter;
                        }
                        break;

                    // Data port: it is listed and pumped, but no events are forwarded.
                    case DeviceModel.OLGA:
                        {
                            Olga olga = new Olga();
                            olga.Initialize(devices.Count + 1, DeviceType.DATAPORT, DeviceModel.OLGA, name, parentDevice, configuration);

                            device = olga;
                            devices.Add(device);
                        }
                        break;


                    // The cashless controllers are registered as ACCEPTOR and forward both
                    // accepted and dispensed items.
                    case DeviceModel.GPTCASHLESS_CONTROLLER:
                        {
                            GptSluCashlessController gptCashlessController = new GptSluCashlessController();
                            gptCashlessController.Initialize(devices.Count + 1, DeviceType.ACCEPTOR, DeviceModel.GPTCASHLESS_CONTROLLER, name, parentDevice, configuration);

                            device = gptCashlessController;
                            devices.Add(device);

                            ((IAcceptor)gptCashlessController).ItemAccepted += new ItemAcceptedHandler(acceptor_ItemAccepted);
                            ((IDispenser)gptCashlessController).ItemDispensed += new ItemDispensedHandler(dispenser_ItemDispensed);
                        }
                        break;

                    case DeviceModel.GPT_SSU_CONTROLLER:
                        {
                            GptSsuCashlessController gptCashlessController = new GptSsuCashlessController();
                            gptCashlessController.Initialize(devices.Count + 1, DeviceType.ACCEPTOR, DeviceModel.GPT_SSU_CONTROLLER, name, parentDevice, configuration);

                            device = gptCashlessController;
                            devices.Add(device);

                            ((IAcceptor)gptCashlessController).ItemAccepted += new ItemAcceptedHandler(acceptor_ItemAccepted);
                            ((IDispenser)gptCashlessController).ItemDispensed += new ItemDispensedHandler(dispenser_ItemDispensed);
                        }
                        break;


                    // Besides SetOutputState and GetOutputs, the Efco interfacer is the only model
                    // that SetPhysicalOutput and UnsetPhysicalOutput act on.
                    case DeviceModel.EFCO:
                        {
                            Efco efco = new Efco();
                            efco.Initialize(devices.Count + 1, DeviceType.INTERFACER, DeviceModel.EFCO, name, parentDevice, configuration);

                            device = efco;
                            devices.Add(device);

                            efco.InputsChanged += new InputsChangedHandler(interfacer_InputsChanged);

                            // Assume first interfacer is the default for directly driven outputs.
                            outputDevice = device;
                        }
                        break;

                    case DeviceModel.EFCO_COINACCEPTOR:
                        {
                            EfcoCoinAcceptor efcoCoinAcceptor = new EfcoCoinAcceptor();
                            efcoCoinAcceptor.Initialize(devices.Count + 1, DeviceType.ACCEPTOR, DeviceModel.EFCO_COINACCEPTOR, name, parentDevice, configuration);

                            device = efcoCoinAcceptor;
                            devices.Add(device);

                            ((IAcceptor)efcoCoinAcceptor).ItemAccepted += new ItemAcceptedHandler(acceptor_ItemAccepted);
                        }
                        break;

                    case DeviceModel.EFCO_COINDISPENSER:
                        {
                            EfcoCoinDispenser efcoCoinDispenser = new EfcoCoinDispenser();
                            efcoCoinDispenser.Initialize(devices.Count + 1, DeviceType.DISPENSER, DeviceModel.EFCO_COINDISPENSER, name, parentDevice, configuration);

                            device = efcoCoinDispenser;
                            devices.Add(device);

                            ((IDispenser)efcoCoinDispenser).ItemDispensed += new ItemDispensedHandler(dispenser_ItemDispensed);
                        }
                        break;

                    // Only the two Efco note recyclers forward ItemEscrowed, which makes them the
                    // only source of this class's ItemEscrowed event.
                    case DeviceModel.EFCO_NOTERECYCLER:
                        {
                            EfcoNoteRecycler efcoNoteRecycler = new EfcoNoteRecycler();
                            efcoNoteRecycler.Initialize(devices.Count + 1, DeviceType.ACCEPTOR, DeviceModel.EFCO_NOTERECYCLER, name, parentDevice, configuration);

                            device = efcoNoteRecycler;
                            devices.Add(device);

                            ((IAcceptor)efcoNoteRecycler).ItemAccepted += new ItemAcceptedHandler(acceptor_ItemAccepted);
                            ((IAcceptor)efcoNoteRecycler).ItemEscrowed += new ItemEscrowedHandler(acceptor_ItemEscrowed);
                            ((IDispenser)efcoNoteRecycler).ItemDispensed += new ItemDispensedHandler(dispenser_ItemDispensed);
                        }
                        break;

                    case DeviceModel.EFCO_NV22_NOTERECYCLER:
                        {
                            EfcoNv22NoteRecycler efcoNoteRecycler = new EfcoNv22NoteRecycler();
                            efcoNoteRecycler.Initialize(devices.Count + 1, DeviceType.ACCEPTOR, DeviceModel.EFCO_NV22_NOTERECYCLER, name, parentDevice, configuration);

                            device = efcoNoteRecycler;
                            devices.Add(device);

                            ((IAcceptor)efcoNoteRecycler).ItemAccepted += new ItemAcceptedHandler(acceptor_ItemAccepted);
                            ((IAcceptor)efcoNoteRecycler).ItemEscrowed += new ItemEscrowedHandler(acceptor_ItemEscrowed);
                            ((IDispenser)efcoNoteRecycler).ItemDispensed += new ItemDispensedHandler(dispenser_ItemDispensed);
                        }
                        break;


                    // Ticket dispenser, wired the same way as the coin dispensers.
                    case DeviceModel.EPIC950:
                        {
                            Trace.WriteLine("Create EPIC950");

                            Epic950TicketDispenser ticketDispenser = new Epic950TicketDispenser();
                            ticketDispenser.Initialize(devices.Count + 1, DeviceType.DISPENSER, DeviceModel.EPIC950, name, parentDevice, configuration);

                            device = ticketDispenser;
                            devices.Add(device);

                            ((IDispenser)ticketDispenser).ItemDispensed += new ItemDispensedHandler(dispenser_ItemDispensed);
                        }
                        break;
                }
            }

            // Null when deviceModel matched no case.
            return device;
        }

        // Special method to remove 'soft' devices
        public void RemoveSoftDevices()
        {
            // Devices are collected first and removed afterwards, because removing from devices
            // inside a foreach over it would make the enumerator throw.
            List<Device> allSoftDevices = new List<Device>();

            // The typed foreach casts each entry to Device, so an entry of another IDevice class
            // would throw InvalidCastException here. This scan runs before devicesLock is taken.
            foreach (Device device in devices)
            {
                // Anything that is an acceptor or a dispenser counts as soft. Interfacers, meters
                // and data ports stay in the list unless their classes also implement one of these
                // interfaces.
                if ((object)device is IAcceptor)
                    allSoftDevices.Add(device);
                else
                    if ((object)device is IDispenser)
                        allSoftDevices.Add(device);
            }

            lock (devicesLock)
            {
                // Dispose() the devices
                foreach (Device device in allSoftDevices)
                {
                    // Each device is disposed before it leaves the list, while the pump thread is
                    // held off, so it is never pumped after disposal.
                    device.Dispose();
                    devices.Remove((IDevice)device);
                }
            }
        }

        #endregion



        #region Event Handlers

        /// <summary>
        /// Forwarding handler: raises the event again on this class with the device as sender. With
        /// no subscriber the event is dropped.
        /// </summary>
        void acceptor_ItemEscrowed(object sender, ItemEscrowedArgs args)
        {
            if (ItemEscrowed != null)
                ItemEscrowed(sender, args);
        }

        void acceptor_ItemAccepted(object sender, ItemAcceptedArgs args)
        {
            if (ItemAccepted != null)
                ItemAccepted(sender, args);
        }

        void dispenser_ItemDispensed(object sender, ItemDispensedArgs args)
        {
            if (ItemDispensed != null)
                ItemDispensed(sender, args);
        }

        // event from Interfacer
        void interfacer_InputsChanged(object sender, InputsChangedEventArgs args)
        {
            // The state is stored before forwarding, so a subscriber that calls GetInputs from its
            // handler already sees the new value.
            inputsState = args.InputsState;

            if (InputsChanged != null)
                InputsChanged(sender, args);
        }

        #endregion


        // *** IIO methods


        /// <summary>
        /// IIO
        /// </summary>
        public DispenseResult Dispense(DispenseArgs dispenseArgs)
        {
            // If Dispenser is not an IDispenser, dispenser is null and the next call throws
            // NullReferenceException. The device's result is returned unchanged.
            IDispenser dispenser = dispenseArgs.Dispenser as IDispenser;
            DispenseResult res = dispenser.Dispense(dispenseArgs);
            return res;
        }

        /// <summary>
        /// IIO
        /// </summary>
        public void CounterAdd(byte index, int amount)
        {
            // Without a Paylink meter the amount is silently dropped.
            if (meterDevice != null && (meterDevice.Model == DeviceModel.PAYLINK_METER))
            {
                PaylinkMeter meter = (PaylinkMeter)meterDevice;
                meter.CounterAdd(index, amount);
            }
        }

        /// <summary>
        /// IIO
        /// </summary>
        public int GetCounterValue(byte index)
        {
            if (meterDevice != null && (meterDevice.Model == DeviceModel.PAYLINK_METER))
            {
                PaylinkMeter meter = (PaylinkMeter)meterDevice;
                return meter.GetCounterValue(index);
            }

            // A return of -1 tells callers that no Paylink meter is configured.
            return -1;
        }


        /// <summary>
        /// IIO
        /// </summary>
        public PayStatus GetCoinDispenserStatus(int id)
        {
            return PayStatus.MISSING;
        }

        /// <summary>
        /// IIO
        /// </summary>
        public int SetDeviceKey(string key)
        {
            return 0;
        }

        /// <summary>
        /// IIO
        /// </summary>
        public NoteAcceptor GetNoteAcceptor()
        {
            return null;
        }

        /// <summary>
        /// IIO
        /// </summary>
        public CoinAcceptor GetCoinAcceptor()
        {
            return null;
        }

        /// <summary>
        /// IIO
        /// </summary>
        public int PayStart(int coins)
        {
            return 0;
        }

        /// <summary>
        /// IIO
        /// </summary>
        public void ConfigureAcceptorItemPath(IAcceptor acceptor, AcceptorItem item, int path)
        {
            // Passed straight to the acceptor, without devicesLock and without checking that the
            // acceptor is in the list.
            acceptor.ConfigureAcceptorItemPath(item, path);
        }

        /// <summary>
        /// IIO
        /// </summary>
        public void SetOutputState(short outputNo, byte state)
        {
            // Each branch casts to the concrete class that matches Model. If no interfacer has
            // been created yet, or the model is outside these four, the call does nothing.
            if (outputDevice != null)
            {
                if (outputDevice.Model == DeviceModel.QXI200)
                {
                    Qxi200 qxi200 = (Qxi200)outputDevice;
                    qxi200.SetOutputState(outputNo, state);
                }
                else if (outputDevice.Model == DeviceModel.PAYLINK)
                {
                    Paylink paylink = (Paylink)outputDevice;
                    paylink.SetOutputState(outputNo, state);
                }
                else if (outputDevice.Model == DeviceModel.GWHPAYLINK)
                {
                    GwhPaylink gwhPaylink = (GwhPaylink)outputDevice;
                    gwhPaylink.SetOutputState(outputNo, state);
                }
                else if (outputDevice.Model == DeviceModel.EFCO)
                {
                    Efco efco = (Efco)outputDevice;
                    efco.SetOutputState(outputNo, state);
                }
            }
        }

        /// <summary>
        /// Uses the same model dispatch as SetOutputState; the ulong comes straight from the
        /// device.
        /// </summary>
        public ulong GetOutputs()
        {
            if (outputDevice != null)
            {
                if (outputDevice.Model == DeviceModel.QXI200)
                {
                    Qxi200 qxi200 = (Qxi200)outputDevice;
                    return qxi200.GetOutputs();
                }
                else if (outputDevice.Model == DeviceModel.PAYLINK)
                {
                    Paylink paylink = (Paylink)outputDevice;
                    return paylink.GetOutputs();
                }
                else if (outputDevice.Model == DeviceModel.GWHPAYLINK)
                {
                    GwhPaylink gwhPaylink = (GwhPaylink)outputDevice;
                    return gwhPaylink.GetOutputs();
                }
                else if (outputDevice.Model == DeviceModel.EFCO)
                {
                    Efco efco = (Efco)outputDevice;
                    return efco.GetOutputs();
                }
            }


            // Returns 0 both when no interfacer matches and when every output is off, so callers
            // cannot tell these cases apart.
            return 0;
        }

        /// <summary>
        /// Only a QXI200 or an Efco answers; any other interfacer yields 0.
        /// </summary>
        public byte GetOutput(int i)
        {
            if (outputDevice != null)
            {
                if (outputDevice.Model == DeviceModel.QXI200)
                {
                    Qxi200 qxi200 = (Qxi200)outputDevice;
                    return qxi200.GetOutput(i);
                }
                else if (outputDevice.Model == DeviceModel.EFCO)
                {
                    Efco efco = (Efco)outputDevice;
                    return efco.GetOutput(i);
                }
            }

            return 0;
        }


        public uint GetInputs()
        {
            // Returns the value cached from the last InputsChanged event, not a fresh hardware
            // read; it stays 0 until the first event after Initialize.
            return inputsState;
        }

        /// <summary>
        /// Switches the output on directly through the Efco library, bypassing Efco.SetOutputState.
        /// With any other output interfacer nothing happens.
        /// </summary>
        public void SetPhysicalOutput(int outputNumber)
        {
            // for EFCO test
            if (outputDevice != null && outputDevice.Model == DeviceModel.EFCO)
            {
                Efco efco = (Efco)outputDevice;
                efco.EfcoLib.OutputOn(outputNumber);
            }
        }


        /// <summary>
        /// Counterpart of SetPhysicalOutput that turns the same Efco output off; it is also ignored
        /// unless the output interfacer is an Efco.
        /// </summary>
        public void UnsetPhysicalOutput(int outputNumber)
        {
            // for EFCO test
            if (outputDevice != null && outputDevice.Model == DeviceModel.EFCO)
            {
                Efco efco = (Efco)outputDevice;
                efco.EfcoLib.OutputOff(outputNumber);
            }
        }
    }
}
