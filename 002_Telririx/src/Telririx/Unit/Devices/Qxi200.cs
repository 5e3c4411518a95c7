/////////////////////////////////////////////////////////////////////////////////
//Qxi200.cs
//The device driver for the Quixant Intelligent IO Unit (QXI-200 IO Boards)
//
/////////////////////////////////////////////////////////////////////////////////
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Telririx.Unit.Shell.Interfaces;
using InvokeLibQxt;
using PInvoker.Marshal;
using Telririx.Unit.Library;

namespace Telririx.Unit.Devices
{
    /// <summary>
    /// Driver for the intelligent IO board. Pump walks it from Starting through Opened,
    /// Initializing and Initialized to Idle, where inputs are polled and outputs written on every
    /// call.
    /// </summary>
    public class Qxi200 : Interfacer, IQuixant
    {
        private bool enabled = false;
        /// <summary>
        /// One flash clock. On toggles each time Environment.TickCount reaches TickCount, which
        /// then moves Period milliseconds ahead.
        /// </summary>
        private struct FlashRate
        {
            public int Period;
            public int TickCount;
            public bool On;
        }

        /// <summary>
        /// The interrupt delegates are kept in static fields and pinned so they stay alive while
        /// native code holds them as callbacks.
        /// </summary>
        private static qxt_din_interrupts_interruptHandler_Delegate IntHandler;
        private static qxt_std_interrupts_interruptHandler_Delegate IntrusionHandler;
        private const int MaxInputs = 32;

        /// <summary>
        /// Written by the digital-input interrupt handler and read by UpdateInputs on the pump
        /// thread.
        /// </summary>
        private static uint dinputA; // digital inputs from QX4
        private static byte[] intrusionState; // intrusion sensor state
        /// <summary>
        /// Wraps intrusionState so the native read fills its single byte in place.
        /// </summary>
        private static ByteArrayPtr intrusionStatePtr; // pointer to the intrusion sensor state
        /// <summary>
        /// One entry per input bit. Unknown matches neither Open nor Closed, so the next pass
        /// reports that bit as changed.
        /// </summary>
        private InputStatus[] lastInputStatus; // expect more than execp inputs, but only need this many
        private uint inputsState; // current state of the inputs 
        private Logger logger;
        private int nextTick;

        public Qxi200() {
            lastInputStatus = new InputStatus[MaxInputs];

            // Only one byte is needed, because the intrusion read uses mask 0x3C, which is bits 2
            // to 5 of a single byte.
            intrusionState = new byte[1];
            intrusionStatePtr = new ByteArrayPtr(intrusionState);
        }

        public override void Initialize(int id, DeviceType type, DeviceModel model, string name, IDevice parentDevice, object configuration)
        {
            base.Initialize(id, type, model, name, parentDevice, configuration);
            
            // Inputs module is stateless, except for what it reads from the input bank. 
            InitializeOutputs();
            logger = new Logger();
            UpdateStatus(DeviceStatus.Stopped, string.Empty);
        }

        public event InputsChangedHandler InputsChanged;

        
        

        public override void Dispose()
        {
            // Dropping the subscribers stops any further InputsChanged events from reaching them.
            InputsChanged = null;
            intrusionState = null;
        }

        public override bool IsFunctional()
        {
            DeviceStatus status = Status;

            return status == DeviceStatus.Idle || status == DeviceStatus.Enabling || status == DeviceStatus.Disabling ||
                status == DeviceStatus.Busy;
        }

        public override bool IsUsable()
        {
            return false;
        }

        public override void Start()
        {
            // Only a stopped device can start. A repeated Start while the device is moving through
            // its states does nothing.
            if (Status == DeviceStatus.Stopped)
            {
                // Setting nextTick to now lets the next Pump open the board at once.
                nextTick = Environment.TickCount;
                UpdateStatus(DeviceStatus.Starting, string.Empty);
            }
        }

        public override void Stop()
        {
        }

        public override void Enable() {
            enabled = true;
        }

        public void AddInputMapping(InputMapping inputMapping)
        {
            // The list is created lazily. While it is null, SetInputs passes every bit through
            // unchanged. Once it exists, inputs without a mapping are dropped.
            if (inputMappings == null)
            {
                inputMappings = new List<InputMapping>();
            }
            
            inputMappings.Add(inputMapping);
        }

        private List<InputMapping> inputMappings;

        private List<OutputMapping> outputMappings;

        public void AddOutputMapping(OutputMapping outputMapping)
        {
            // While this list is null, output numbers map to themselves. Once it exists, an output
            // with no mapping is ignored.
            if (outputMappings == null)
            {
                outputMappings = new List<OutputMapping>();
            }

            outputMappings.Add(outputMapping);
        }


        /// <summary>
        /// Must be called repeatedly. Each state does its step only once the tick count reaches
        /// nextTick, then moves to the next state.
        /// </summary>
        public override void Pump()
        {
            switch (Status)
            {
                case DeviceStatus.Starting:
                    if (Environment.TickCount >= nextTick) {
                        Open();
                    }

                    break;
                case DeviceStatus.Opened:
                    // Called once to initialize the inputs
                   
                    if (Environment.TickCount >= nextTick)
                    {
                        // Clearing the stored state and marking every input Unknown makes the
                        // first Idle pass report all 32 inputs as changed.
                        inputsState = 0;

                        // Reset to unknown to that the controller board reflects the input values.
                        for (int ii = 0; ii < lastInputStatus.Length; ii++)
                        {
                            lastInputStatus[ii] = InputStatus.Unknown;
                        }

                        // Assume all sensors are wired for active high signal
                        sIntrusionSetup defineIntrusions = new sIntrusionSetup();

                        // A type of 2 is applied to all eight intrusion sensors. The comment above
                        // treats it as active high.
                        defineIntrusions.itrusion0_type = 2;
                        defineIntrusions.itrusion1_type = 2;
                        defineIntrusions.itrusion2_type = 2;
                        defineIntrusions.itrusion3_type = 2;
                        defineIntrusions.itrusion4_type = 2;
                        defineIntrusions.itrusion5_type = 2;
                        defineIntrusions.itrusion6_type = 2;
                        defineIntrusions.itrusion7_type = 2;
                       
                        NativeFunctions.qxt_int_defineintrusions(defineIntrusions);

                        // The intrusion handler is registered for interrupt sources 2 and 3. Each
                        // interrupt re-reads the intrusion byte.
                        IntrusionHandler = new qxt_std_interrupts_interruptHandler_Delegate(HandleIntrusionInterrupt);
                        IntrusionHandler.Pin();
                        NativeFunctions.qxt_std_interrupts(2, 1, 60, 0, IntrusionHandler); // quad po
                        NativeFunctions.qxt_std_interrupts(3, 1, 60, 0, IntrusionHandler); // quad po

                        // The intrusion byte and the inputs are read once here, so the state is
                        // current before any interrupt fires.
                        UpdateIntrusionState();
                        IntHandler = new qxt_din_interrupts_interruptHandler_Delegate(HandleDinInterrupt);
                        IntHandler.Pin();
                        // Digital input interrupts are enabled for ports 0 and 1. dinputA is then
                        // seeded from a direct read of dword 0.
                        NativeFunctions.qxt_din_interrupts(-1, 0, 3, IntHandler);  // port 0 and 1
                        dinputA = (uint)NativeFunctions.qxt_dio_readdword(0);

                        nextTick = Environment.TickCount;
                        UpdateStatus(DeviceStatus.Initializing, string.Empty);
                    }
                    break;
                case DeviceStatus.Initializing:
                    // Called to give UI a change to display informatio about what agital inputssl
                    // the mdoulet expects to use.
                    if (Environment.TickCount >= nextTick) {
                        nextTick = Environment.TickCount;
                        UpdateStatus(DeviceStatus.Initialized, string.Empty);
                    }
                    break;
                case DeviceStatus.Initialized:
                    
                    if (Environment.TickCount >= nextTick)
                    {
                        // The device stays Initialized until Enable has been called, and only then
                        // goes to Idle.
                        if (enabled) {
                            UpdateStatus(DeviceStatus.Idle, string.Empty);
                        }
                    }
                    
                    break;

                case DeviceStatus.Idle:
                    // Inputs are processed before outputs on every pump while Idle.
                    UpdateInputs();
                    UpdateOutputs();

                    break;

                case DeviceStatus.Stopped:

                    break;

                        
            }
        }

        private void UpdateIntrusionState()
        {
            // Reads only bits 2 to 5 of the intrusion state, selected by mask 0x3C.
            NativeFunctions.qxt_int_readintrusion(intrusionStatePtr, 0x3C);
        }

        void HandleIntrusionInterrupt(intHandler intData)
        {
            UpdateIntrusionState();
        }

        void HandleDinInterrupt(intHandler intData)
        {  
            // Runs on the native interrupt callback and only stores the raw input word. The events
            // are raised later, from Pump.
            dinputA = (uint)intData.actual1;  // Get them from the 4096 board directly.
        }

        /// <summary>
        /// Bits 28 to 31 of dinputA are replaced with the inverted intrusion bits 2 to 5, shifted
        /// up by 26. For example, an intrusion byte of 0x00 gives (~0 &amp; 0x3C) &lt;&lt; 26 =
        /// 0xF0000000, so all four of those inputs read as high.
        /// </summary>
        private void UpdateInputs()
        {
            /*
            The Intrusion input must be set to active high, and the intrusion signal must also be active high.  
            This is that it sets the tamper bit high when its not driven high.  To avoid this we set the real
            inputs high when the Tamper inputs are not active (QXT_INT_READINTRUSION returns 0x00). 
                           
            In effect this inverts the signalso that a positive input is when it is low.
            */
            uint dinput = (dinputA & 0x0FFFFFFF) | ((uint)((~intrusionState[0] & 0x3C) << 26)); // Keep only the base value and then or the inverted intrusion state so that it is cumulative.

            // A raw bit of 1 is Open and leaves the reported bit at 0. A raw bit of 0 is Closed
            // and sets the reported bit to 1, so the reported state is the inverse of the raw
            // word.
            short numInputsChanged = 0;
            uint inputs = 0;
            uint inputsChanged = 0;

            uint one = 0x00000001;
            for (int ii = 0; ii < MaxInputs; ii++)
            {
                if ((dinput & (one)) != 0)
                {
                    if (lastInputStatus[ii] != InputStatus.Open)
                    {
                        numInputsChanged++;
                        inputsChanged |= one;
                        lastInputStatus[ii] = InputStatus.Open;
                    }
                }
                else /* Reversed the the polarity of the input */
                {
                    inputs |= one; // These booleans was switched so we generated an event when opto2 had changed states
                    if (lastInputStatus[ii] != InputStatus.Closed)
                    {
                        numInputsChanged++;
                        inputsChanged |= one;
                        lastInputStatus[ii] = InputStatus.Closed;
                    }
                }
                one <<= 1;
            } // end for

            // We only want to generate an event when something has changed

            if (numInputsChanged > 0) {  
                // The full state and the changed mask are sent together, and only when at least
                // one of the 32 inputs changed.
                SetInputs(inputs, inputsChanged);
            }
        }

        private void SetInputs(uint inputsState, uint changedBits)
        {
            // Remap to Real World

            // -----
            uint inputsStateRW = inputsState;
            uint changedBitsRW = changedBits;

            if (inputMappings != null)
            {
                // With mappings present, a bit is only reported if it has a mapping. Several real
                // bits can be ORed into the same mapped bit.
                inputsStateRW = 0;
                changedBitsRW = 0;

                foreach (InputMapping inputMapping in inputMappings)
                {
                   
                    if ((inputsState & inputMapping.RealInputBit ) > 0) // inputsState is zb
                    {
                        inputsStateRW |= inputMapping.MappedInputBit; // // inputsStateRW is ob
                    }
                    if ((changedBits & inputMapping.RealInputBit) > 0)
                    {
                        changedBitsRW |= inputMapping.MappedInputBit;
                    }
                }
            }
            // -----
            this.inputsState = inputsStateRW;
            // Both the event and the stored inputsState hold the remapped values, not the raw
            // ones.
            RaiseInputsChanged(new InputsChangedEventArgs(inputsStateRW, changedBitsRW));
        }
        private void RaiseInputsChanged(InputsChangedEventArgs args)
        {
            if (InputsChanged != null)
            {
                InputsChanged(this, args);
            }
        }

       

        //==========================================================================
        // Checks for the existence of the QX4 board and gets the version of
        // the QX4 driver
        //==========================================================================
        private void Open()
        {
            // Platforms 4 and 6 are accepted. 255 is reported as not this platform. Any other
            // value is reported as unknown, and all of these failures are Fatal.
            byte platformId = NativeFunctions.qxt_dio_readbyte(36);  // BYTE Location: 36 - readplatforms returns QXT_PLATFORM_QX_4096 for both QX20 and QXi200

            switch (platformId)
            {
                case 4:
                case 6:
                    NativeFunctions.qxt_device_init();
                    hw_inventory inventory = new hw_inventory();

                    // Check to make sure the drivers are installed properly
                    if (NativeFunctions.qxt_hw_inventory(inventory)  == 0)
                    {
                        Version = string.Format("{0}-{1}", inventory.driver_product, inventory.driver_version);
                        UpdateStatus(DeviceStatus.Opened, Version);
                      
                    }
                    else
                    {
                        UpdateStatus(DeviceStatus.Fatal, "QX_DIO Driver Not Found");
                    }
                    break;
                case 255:
                    UpdateStatus(DeviceStatus.Fatal, "Not a Quixant Platform");
                    break;
                default:
                    UpdateStatus(DeviceStatus.Fatal, string.Format("Unknown Quixant Platform: {0}", platformId));
                    break;
            }
        }

        //==========================================================================
        // Takes the state table and initializes the Outputs.
        //==========================================================================
        private void InitializeOutputs()
        {
            // The index into _FlashRates is bit 2 of an output state, so slow is 0 and fast is 1.
            const int FLASHRATE_SLOW = 0;
            const int FLASHRATE_FAST = 1;

            _OutputsState = 0;

            _FlashRates = new FlashRate[2];
            // The periods are half-cycles in milliseconds. Slow gives 600 ms on and 600 ms off;
            // fast gives 300 ms on and 300 ms off.
            _FlashRates[FLASHRATE_SLOW].Period = 600;
            _FlashRates[FLASHRATE_SLOW].TickCount = 0;
            _FlashRates[FLASHRATE_SLOW].On = false;
            _FlashRates[FLASHRATE_FAST].Period = 300;
            _FlashRates[FLASHRATE_FAST].TickCount = 0;
            _FlashRates[FLASHRATE_FAST].On = false;

            _OutputStates = new byte[_MaxOutputs];
        }

        // Returns the packed output states
        public ulong GetOutputs()
        {
            // Packs 3 bits per output at the position of its unmapped number. Only positions 0 to
            // 20 fit, since 21 × 3 = 63 bits of a ulong. For example, state 5 on output 2 adds 5
            // << 6 = 0x140.
            ulong outputState = 0;

            for (int OutputNo = 0; OutputNo < _OutputStates.Length; OutputNo++)
            {
                int outputBit = GetUnmappedOutput(OutputNo);

                if (outputBit >= 0 && outputBit < 21)
                {
                    outputState |= (ulong)(_OutputStates[OutputNo] & 7) << (outputBit * 3);
                }
            }

            return outputState;
        }

        public byte GetOutput(int mappedOutputNumber)
        {
            // An out-of-range number returns 0, which is the same as off.
            if (mappedOutputNumber < 0 || mappedOutputNumber >= _OutputStates.Length)
            {
                return (0);
            }

            int outputNo = GetMappedOutput(mappedOutputNumber);
            if (outputNo < 0)
            {
                return (0);
            }

            return ((byte)((_OutputStates[outputNo] & 7)));
        }

        //==========================================================================
        // Zero the specified bit in the output port.
        //==========================================================================
        private void OutputOff(int i)
        {
            // An unmapped output returns -1 here and is left unchanged.
            int outputBit = GetMappedOutput(i);

            if (outputBit < 0)
            {
                return;
            }
            _OutputsState &= ~(1 << outputBit);
        }

        //==========================================================================
        // Set the specified bit in the ouput port..
        //==========================================================================
        private void OutputOn(int i)
        {
            int outputBit = GetMappedOutput(i);
            
            if (outputBit < 0)
            {
                return;
            }

            _OutputsState |= (1 << outputBit);
        }

        /// <summary>
        /// Converts a mapped number to a board output number. It returns -1 when mappings exist but
        /// none matches.
        /// </summary>
        private int GetMappedOutput(int mappedOutputNumber)
        {
            if (outputMappings == null)
            {
                return mappedOutputNumber;
            }
            OutputMapping outputMapping = outputMappings.Find(om => om.MappedOutputNumber == mappedOutputNumber);
            if (outputMapping == null) 
            {
                return -1;
            }
            return outputMapping.OutputNumber;
        }

        /// <summary>
        /// The reverse of GetMappedOutput: it converts a board output number to its mapped number,
        /// or returns -1.
        /// </summary>
        private int GetUnmappedOutput(int outputNumber)
        {
            if (outputMappings == null)
            {
                return outputNumber;
            }

            OutputMapping outputMapping = outputMappings.Find(om => om.OutputNumber == outputNumber);
            if (outputMapping == null)
            {
                return -1;
            }
            return outputMapping.MappedOutputNumber;
        }

        //==========================================================================
        // Check the state of all 'flash rates'. If the flash rate is for led, toggle its
        // state (when appropriate). 
        //
        // For each output shift its bit into the correct position for its intended led.
        // Then write that to the output port.
        //==========================================================================
        private void UpdateOutputs()
        {
            int TickCount = Environment.TickCount;

            for (int i = 0; i < _FlashRates.Length; i++)
            {
                // Every flash clock is advanced before the outputs are built, so all outputs
                // sharing a rate switch in the same pump.
                if (unchecked((uint)(TickCount - (_FlashRates[i].TickCount - _FlashRates[i].Period))) >= (uint)_FlashRates[i].Period)
                {
                    _FlashRates[i].On = !_FlashRates[i].On;
                    _FlashRates[i].TickCount = TickCount + _FlashRates[i].Period;
                }
            }

            ulong outputState = 0;

            ulong outputBit = 1;
            for (int OutputNo = 0; OutputNo < _OutputStates.Length; OutputNo++, outputBit <<= 1)
            {
                // An output state is a mode in bits 0 and 1 and a rate select in bit 2. Higher
                // bits are ignored here.
                int FlashRate = (_OutputStates[OutputNo] & 4) >> 2;
                switch (_OutputStates[OutputNo] & 3)
                {
                    case 0: // off
                        break;
                    case 1: // flash
                        if (_FlashRates[FlashRate].On)
                        {
                            outputState |= outputBit;
                        }
                        break;
                    // Flashes in opposite phase to mode 1 at the same rate, so the two alternate.
                    case 2: // flash, inverted phase
                        if (!_FlashRates[FlashRate].On)
                        {
                            outputState |= outputBit;
                        }
                        break;
                    case 3: // on
                        outputState |= outputBit;
                        break;
                }
            }

            // Only the low 32 bits are written. Bit n of the word is index n of _OutputStates.
            NativeFunctions.qxt_dio_writedword(0, (int)outputState);
        }

        public void SetOutputState(short mappedOutputNo, byte state)
        {
            // The range check is made on the number passed in. The state is then stored at the
            // mapped index, and the call does nothing when there is no mapping.
            if (mappedOutputNo >= 0 && mappedOutputNo < _OutputStates.Length)
            {
                int outputNo = GetMappedOutput(mappedOutputNo);
                if (outputNo < 0)
                {
                    return;
                }
                _OutputStates[outputNo] = state;
            }
        }

        //==========================================================================
        // Class and  Data members
        //==========================================================================

        #region Fields

        private int _OutputsState; // Variable to save the last output port state in so we can determine the next state.
        private const int _MaxOutputs = 32;
        private byte[] _OutputStates;
        private FlashRate[] _FlashRates;

        #endregion Fields

    }
}
