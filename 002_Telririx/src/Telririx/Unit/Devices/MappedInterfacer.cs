using System;
using System.Collections.Generic;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Devices
{
    /// <summary>
    /// An interface board that carries the cabinet's switches and lamps, as Qxi200 does: it maps
    /// the board's input bits to the cabinet's through the cabinet's input mappings, and keeps the
    /// state of each lamp (off, flash, flash in the other phase or on in bits 0 and 1, bit 2 for
    /// the fast flash) on the board output it is mapped to, for the board's driver to write. Its
    /// devices start once it is Initialized; it goes on to Idle when enabled.
    /// </summary>
    public abstract class MappedInterfacer : Interfacer
    {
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

        private const int MaxOutputs = 32;

        private List<InputMapping> inputMappings;
        private List<OutputMapping> outputMappings;
        private readonly byte[] outputStates = new byte[MaxOutputs];
        // Half-cycles in milliseconds: slow is 600 ms on and 600 ms off, fast 300 ms.
        private readonly FlashRate[] flashRates = { new FlashRate { Period = 600 }, new FlashRate { Period = 300 } };

        protected bool enabled;
        protected int nextTick;

        public event InputsChangedHandler InputsChanged;

        public override void Dispose()
        {
            InputsChanged = null;
        }

        public override bool IsFunctional()
        {
            return Status == DeviceStatus.Initialized || Status == DeviceStatus.Idle || Status == DeviceStatus.Busy;
        }

        public override bool IsUsable()
        {
            return Status == DeviceStatus.Idle;
        }

        /// <summary>
        /// Only a stopped board starts; its next Pump opens it at once.
        /// </summary>
        public override void Start()
        {
            if (Status == DeviceStatus.Stopped)
            {
                nextTick = Environment.TickCount;
                UpdateStatus(DeviceStatus.Starting, string.Empty);
            }
        }

        public override void Enable()
        {
            enabled = true;
        }

        public void AddInputMapping(InputMapping inputMapping)
        {
            // While the list is null every bit passes through; once it exists, inputs without a
            // mapping are dropped.
            if (inputMappings == null)
            {
                inputMappings = new List<InputMapping>();
            }
            inputMappings.Add(inputMapping);
        }

        public void AddOutputMapping(OutputMapping outputMapping)
        {
            // While the list is null outputs map to themselves; once it exists, an output with no
            // mapping is ignored.
            if (outputMappings == null)
            {
                outputMappings = new List<OutputMapping>();
            }
            outputMappings.Add(outputMapping);
        }

        /// <summary>
        /// Reports the board's input word and its changed bits, mapped to the cabinet's bits;
        /// several board bits may map to one cabinet bit.
        /// </summary>
        protected void SetInputs(uint inputsState, uint changedBits)
        {
            uint inputs = inputsState;
            uint changed = changedBits;

            if (inputMappings != null)
            {
                inputs = 0;
                changed = 0;
                foreach (InputMapping inputMapping in inputMappings)
                {
                    if ((inputsState & inputMapping.RealInputBit) != 0)
                    {
                        inputs |= inputMapping.MappedInputBit;
                    }
                    if ((changedBits & inputMapping.RealInputBit) != 0)
                    {
                        changed |= inputMapping.MappedInputBit;
                    }
                }
            }

            if (InputsChanged != null)
            {
                InputsChanged(this, new InputsChangedEventArgs(inputs, changed));
            }
        }

        /// <summary>
        /// Applies a switch's open and close counts since the last read to the input word: more
        /// closes than opens leaves its bit set, more opens clears it, equal counts keep it.
        /// </summary>
        protected static uint CountSwitch(uint inputs, int switchNumber, int opens, int closes)
        {
            uint bit = 1u << switchNumber;
            if (closes > opens)
            {
                return inputs | bit;
            }
            if (opens > closes)
            {
                return inputs & ~bit;
            }
            return inputs;
        }

        /// <summary>
        /// Stores the state of a cabinet output on the board output it is mapped to.
        /// </summary>
        public void SetOutputState(short outputNo, byte state)
        {
            int boardOutput = GetBoardOutput(outputNo);
            if (boardOutput >= 0 && boardOutput < MaxOutputs)
            {
                outputStates[boardOutput] = state;
            }
        }

        public byte GetOutput(int outputNo)
        {
            int boardOutput = GetBoardOutput(outputNo);
            if (boardOutput < 0 || boardOutput >= MaxOutputs)
            {
                return 0;
            }
            return (byte)(outputStates[boardOutput] & 7);
        }

        /// <summary>
        /// Packs 3 bits of state per cabinet output, outputs 0 to 20, as Qxi200 does.
        /// </summary>
        public ulong GetOutputs()
        {
            ulong outputs = 0;
            for (int outputNo = 0; outputNo < 21; outputNo++)
            {
                outputs |= (ulong)GetOutput(outputNo) << (outputNo * 3);
            }
            return outputs;
        }

        /// <summary>
        /// The board outputs that are lit now, bit n for board output n; every flash clock is
        /// advanced first, so outputs sharing a rate switch together.
        /// </summary>
        protected uint OutputWord()
        {
            int tickCount = Environment.TickCount;
            for (int i = 0; i < flashRates.Length; i++)
            {
                if (unchecked(tickCount - flashRates[i].TickCount) >= 0)
                {
                    flashRates[i].On = !flashRates[i].On;
                    flashRates[i].TickCount = tickCount + flashRates[i].Period;
                }
            }

            uint word = 0;
            for (int outputNo = 0; outputNo < MaxOutputs; outputNo++)
            {
                bool flashOn = flashRates[(outputStates[outputNo] & 4) >> 2].On;
                switch (outputStates[outputNo] & 3)
                {
                    case 1:
                        word |= flashOn ? 1u << outputNo : 0;
                        break;
                    case 2:
                        word |= flashOn ? 0 : 1u << outputNo;
                        break;
                    case 3:
                        word |= 1u << outputNo;
                        break;
                }
            }
            return word;
        }

        private int GetBoardOutput(int outputNo)
        {
            if (outputMappings == null)
            {
                return outputNo;
            }
            OutputMapping outputMapping = outputMappings.Find(om => om.MappedOutputNumber == outputNo);
            return outputMapping == null ? -1 : outputMapping.OutputNumber;
        }
    }
}
