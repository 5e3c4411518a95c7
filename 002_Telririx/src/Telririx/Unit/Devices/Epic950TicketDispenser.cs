/*
 * Drives a ticket dispenser through a polled state machine and prints cashout vouchers on request.
 * Pump is called repeatedly but acts at most once every 500 ms. It takes the device from Starting
 * through Opened, Initializing and Initialized to Idle, then keeps reading hardware status to
 * choose Idle, PleaseTake, Jammed or Faulty. Dispense runs on the caller's thread: it sends the
 * voucher, sets the shared printing flag and blocks on a ManualResetEvent. Pump sees that flag,
 * switches to Dispensing, and releases the event when the barcode is reported complete or a status
 * read fails.
 */
using System;
using System.Collections.Generic;
using Telririx.Unit.Shell.Interfaces;
using System.Threading;

namespace Telririx.Unit.Devices
{
	public class Epic950TicketDispenser : Dispenser, IDispenser
	{
		/// <summary>
		/// Driver taken from the configuration; it stays null if Initialize fails, and Pump calls
		/// it from the Starting state onward.
		/// </summary>
		private ITicketDispenser ticketDispenser;

		/// <summary>
		/// One status object is reused and refilled by every ReadStatus call.
		/// </summary>
		private TicketDispenserStatus ticketDispenserStatus = new TicketDispenserStatus();
		/// <summary>
		/// Holds a shallow copy of the previous poll's status; it stays null until the first read
		/// after start.
		/// </summary>
		private TicketDispenserStatus lastTicketDispenserStatus;

        private bool enabled;

        private const int PollInterval = 500;

        private DispenserItem dispenserItem;

		private string portName;
		private string setup;
		/// <summary>
		/// Tick count at which Pump next acts; Start sets it to the current tick so the first poll
		/// runs at once.
		/// </summary>
		private int nextTick;

		/// <summary>
		/// Pump sets this event when a print ends, whether or not it succeeded; Dispense waits on
		/// it.
		/// </summary>
		private ManualResetEvent printerSignal;
		private bool printing = false;
		/// <summary>
		/// A space means no print has completed. Pump sets '1' when the barcode completes, and
		/// Dispense reads it to decide success.
		/// </summary>
		private char printed = ' ';
		/// <summary>
		/// Failed open attempts; it is reset to zero while Stopped, so each Start gets three tries.
		/// </summary>
		private int openAttempts;
		/// <summary>
		/// Failed status reads during Initializing; it is reset when the port reports Opened.
		/// </summary>
		private int waitingForReadyAttempts;

		public event ItemDispensedHandler ItemDispensed;

        public Epic950TicketDispenser()
        {
            DispenserItems = new List<DispenserItem>();
			printerSignal = new ManualResetEvent(false);
        }

		#region IDevice

		/// <summary>
		/// A configuration that is null or of another type, or one without a driver, leaves the
		/// device Fatal. Otherwise the device becomes Stopped and waits for Start.
		/// </summary>
		public override void Initialize(int id, DeviceType type, DeviceModel model, string name, IDevice parentDevice, object configuration)
        {
			base.Initialize(id, type, model, name, parentDevice, configuration);
            Epic950TicketDispenserConfiguration epicConfiguration = configuration as Epic950TicketDispenserConfiguration;
            if (epicConfiguration != null)
            {
				if (epicConfiguration.TicketDispenser == null)
				{
					UpdateStatus(DeviceStatus.Fatal, "Epic 950 software/drivers not installed");
					return;
				}

				this.portName = epicConfiguration.PortName;
				this.setup = epicConfiguration.Setup;
                this.ticketDispenser = epicConfiguration.TicketDispenser;

                UpdateStatus(DeviceStatus.Stopped, null);
            }
            else
                UpdateStatus(DeviceStatus.Fatal, "Invalid configuration");
        }

        public override void Dispose()
        {
            this.ItemDispensed = null;
			if (printerSignal != null)
			{
				printerSignal.Close();
				printerSignal = null;
			}
		}

        /// <summary>
        /// Busy counts as functional here but not as usable in IsUsable below.
        /// </summary>
        public override bool IsFunctional()
        {
            switch (base.Status)
            {
                case DeviceStatus.Idle:
                case DeviceStatus.Busy:
				case DeviceStatus.PleaseTake:
					return true;
            }
            return false;
        }

        public override bool IsUsable()
        {
			switch (base.Status)
			{
				case DeviceStatus.Idle:
				case DeviceStatus.PleaseTake:
					return true;
			}
            return false;
        }

        #endregion

		public List<DispenserItem> DispenserItems { get; set; }

		/// <summary>
		/// Each item is appended to the list. Pump later uses only the first one, so at least one
		/// must exist before the Initializing state is reached.
		/// </summary>
		public DispenserItem CreateDispenserItem(DispenserItemType type, int id, int value, IItemStore itemStore)
        {
            DispenserItem ditem = new DispenserItem(type, id, value, itemStore);
            this.DispenserItems.Add(ditem);
            return ditem;
        }

        public override void Start()
        {
			if (Status == DeviceStatus.Stopped)
            {
				nextTick = Environment.TickCount;
                UpdateStatus(DeviceStatus.Starting, null);
            }
        }

        public override void Stop()
        {
			// Only records the Stopping state; the next poll turns it into Stopped.
			if (Status != DeviceStatus.Stopped)
				UpdateStatus(DeviceStatus.Stopping, null);
        }

        public override void Enable()
        {
            // Nothing moves past Initialized or Missing to Idle until this flag is set.
            this.enabled = true;
        }

        public override void Pump()
        {
			// Unchecked subtraction keeps the check right across tick-count wraparound. For
			// example, nextTick = int.MaxValue - 100 and a wrapped TickCount = int.MinValue + 399
			// give a difference of 500, which is at least 0, so the poll runs.
			if (unchecked(Environment.TickCount - nextTick) >= 0)
			{
				nextTick = Environment.TickCount + PollInterval;
				switch (Status)
				{
					case DeviceStatus.Closing:
					case DeviceStatus.Closed:
					case DeviceStatus.Configuring:
					case DeviceStatus.Updating:
					case DeviceStatus.Resetting:
                    case DeviceStatus.Offline:
                    case DeviceStatus.Ready:
					case DeviceStatus.Restart:
					case DeviceStatus.Restarting:
					case DeviceStatus.Fatal:
					case DeviceStatus.Accepting:
					case DeviceStatus.Escrowed:
					case DeviceStatus.Stacking:
					case DeviceStatus.Returning:
					case DeviceStatus.Stacked:
					case DeviceStatus.Returned:
					case DeviceStatus.Dispense:
					case DeviceStatus.DispensePending:
					case DeviceStatus.Dump:
					case DeviceStatus.Dumping:
						break;

					case DeviceStatus.Stopped:
						openAttempts = 0;
						break;

					case DeviceStatus.Stopping:
						UpdateStatus(DeviceStatus.Stopped, null);
						break;

					case DeviceStatus.Starting:
						{
							// A return value of 1 means the port opened; the third failure in a
							// row makes the device Fatal.
							if (ticketDispenser.Open(portName, setup) == 1)
								UpdateStatus(DeviceStatus.Opened, null);
							else if (++openAttempts >= 3)
								UpdateStatus(DeviceStatus.Fatal, "Failed to open port");
						}
						break;

					case DeviceStatus.Opened:
                        {
                            waitingForReadyAttempts = 0;
                            UpdateStatus(DeviceStatus.Initializing, null);
                        }
                        break;

					case DeviceStatus.Initializing:
						{
							// Throws if DispenserItems is empty.
							dispenserItem = DispenserItems[0];

							if (ticketDispenser.ReadStatus(ticketDispenserStatus) == 1)
								UpdateStatus(DeviceStatus.Initialized, null);
							else if (++waitingForReadyAttempts >= 3)
								UpdateStatus(DeviceStatus.Fatal, "Device not ready");
						}
						break;

					case DeviceStatus.Initialized:
						if (enabled)
							UpdateStatus(DeviceStatus.Idle, null);
						break;

					case DeviceStatus.Missing:
						if (enabled)
							UpdateStatus(DeviceStatus.Initializing, "Initialize after missing");
						break;

					case DeviceStatus.Faulty:
					case DeviceStatus.Idle:
					case DeviceStatus.Busy:
					case DeviceStatus.PlatenUp:
					case DeviceStatus.PaperOut:
					case DeviceStatus.Jammed:
					case DeviceStatus.PleaseTake:
						{
							// This hands a print started by Dispense over to the Dispensing state.
							// It is checked before reading status so a pending print is never
							// masked by a status change.
							if (printing && (printed == ' '))
								UpdateStatus(DeviceStatus.Dispensing, null);
							else if (ticketDispenser.ReadStatus(ticketDispenserStatus) != 1)
								UpdateStatus(DeviceStatus.Faulty, "Failed to read status");
							else
							{
								DebugDispenserStatus(ticketDispenserStatus);
								// Ticket in path outranks a jam. Jammed is among the polled states,
								// so polling goes on and the status clears once the jam does.
								if (ticketDispenserStatus.IsTicketInPath)
									UpdateStatus(DeviceStatus.PleaseTake, null);
								else if (ticketDispenserStatus.IsPaperJammed)
									UpdateStatus(DeviceStatus.Jammed, null);
								else
									UpdateStatus(DeviceStatus.Idle, null);
							}
						}
						break;

					// While Dispensing, the poll waits for a barcode-complete report and does not
					// check for jams or tickets in the path.
					case DeviceStatus.Dispensing:
						{
							if (ticketDispenser.ReadStatus(ticketDispenserStatus) != 1)
							{
								printing = false;
								printerSignal.Set();
								UpdateStatus(DeviceStatus.Faulty, "Failed to read status");
							}
							else
							{
								DebugDispenserStatus(ticketDispenserStatus);
								if (ticketDispenserStatus.IsBarcodeCompleted)
								{
									printed = '1';
									printing = false;
									printerSignal.Set();
									UpdateStatus(DeviceStatus.Idle, null);
								}
							}
						}
						break;

					default:
						// Don't do anything
						break;
				}
			}
        }

		/// <summary>
		/// This call blocks for up to 20 s, so Pump must keep running on another thread. Otherwise
		/// the wait times out, printed stays a space and the result is a print failure.
		/// </summary>
		public override DispenseResult Dispense(DispenseArgs dispenseArgs)
        {
            DispenseResult result = new DispenseResult();
            bool accepted = false;
            
			try
			{
				// Rejects overlapping calls while one print is in flight. The finally block clears
				// printing on every path of an accepted call, including a timeout.
				if (printing)
					throw new Exception("Already printing");
				accepted = true;

				printed = ' ';
				// The event is cleared before printing so that a signal left over from an earlier
				// print cannot end this wait early.
				printerSignal.Reset();

				CashoutVoucher voucher = dispenseArgs.Data as CashoutVoucher;

                if (voucher != null)
                {
				if (ticketDispenser.Print(voucher) == 1)
				{
					printing = true;
					// The return value of WaitOne is ignored. The outcome comes only from printed,
					// which is still a space after a timeout or a failed status read.
					printerSignal.WaitOne(20000);
				}
				// This also covers a Print call that did not return 1, because no wait happens and
				// printed keeps its reset value.
				if (printed == ' ')
				{
					result.Success = false;
					result.ResultText = "Print Failure";
				}
				else
				{
					result.Success = true;
					result.ResultText = "OK";
                if (dispenserItem != null) // SMIB has no ticket dispenser
                {
					// NOTE that we could have dispensed some money before generating the message
					if (ItemDispensed != null)
					{
						ItemDispensedArgs ida = new ItemDispensedArgs(this, dispenserItem.Id);
						// Value of ticket
						ida.Value = voucher.ValueInPence;
						ItemDispensed(this, ida);
					}

					// A ticket is counted and taken from the stock once it is printed. The count
					// never goes below zero.
					if (dispenserItem.ItemStore.NumItems > 0)
						--dispenserItem.ItemStore.NumItems;
                    else
                        dispenserItem.ItemStore.NumItems = 0;
                }
				}
                }
                else
                {
                    // This is thrown after accepted is set, so the catch reports it and the
                    // finally block still clears printing.
                    throw new Exception("Invalid data object");
                }
			}
			catch (Exception e)
			{
				result.Success = false;
				result.ResultText = "Exception: " + e.Message;
			}
	        finally
	        {
		        if (accepted)
			        printing = false;
	        }

			return result;
        }

        public int GetMaxItems(int itemId)
        {
            int maxItems = 0;
            
            return maxItems;
        }

        public int GetNumItems(int itemId)
        {
            int numItems = 0;

            return numItems;
        }

        public void SetNumItems(int itemId, int nitems)
        {
            
        }

		/// <summary>
		/// After the first call, this function only replaces the saved copy with the status just
		/// read.
		/// </summary>
		private void DebugDispenserStatus(TicketDispenserStatus ticketDispenserStatus)
		{
			if (lastTicketDispenserStatus == null)
				lastTicketDispenserStatus = ticketDispenserStatus.ShallowCopy();
			else
			{
				bool wasTicketLow = lastTicketDispenserStatus.IsTicketLow;
				bool isTicketLow = ticketDispenserStatus.IsTicketLow;

				bool wasTicketInPrinter = lastTicketDispenserStatus.IsTicketInPrinter;
				bool isTicketInPrinter = ticketDispenserStatus.IsTicketInPrinter;

				bool wasTopOfForm = lastTicketDispenserStatus.IsTopOfForm;
				bool isTopOfForm = ticketDispenserStatus.IsTopOfForm;

				bool wasBarcodeCompleted = lastTicketDispenserStatus.IsBarcodeCompleted;
				bool isBarcodeCompleted = ticketDispenserStatus.IsBarcodeCompleted;

				bool wasValidationCompleted = lastTicketDispenserStatus.IsValidationCompleted;
				bool isValidationCompleted = ticketDispenserStatus.IsValidationCompleted;

				bool wasTicketInPath = lastTicketDispenserStatus.IsTicketInPath;
				bool isTicketInPath = ticketDispenserStatus.IsTicketInPath;

				bool wasPaperJammed = lastTicketDispenserStatus.IsPaperJammed;
				bool isPaperJammed = ticketDispenserStatus.IsPaperJammed;

				lastTicketDispenserStatus = ticketDispenserStatus.ShallowCopy();
			}
		}

		/// <summary>
		/// An int argument is returned as dispensable only while the first item's store holds
		/// tickets. For example, 500 with NumItems 3 gives IsDispensable true and DispensableValue
		/// 500, while NumItems 0 gives false and 0.
		/// </summary>
		public DispensabilityResult DetermineDispensability(object dispensabilityObject)
		{
			if (dispensabilityObject is int)
			{
				int dispensibleValue = (int)dispensabilityObject;
				int numDispensableValue = (dispenserItem.ItemStore.NumItems > 0) ? dispensibleValue : 0;
				return new DispensabilityResult()
				{
					IsDispensable = numDispensableValue > 0,
					DispensableValue = numDispensableValue
				};
			}

			// Any argument that is not an int leaves IsDispensable at its default and reports only
			// the text.
			return new DispensabilityResult()
			{
				ResultText = "Invalid parameter"
			};
		}
	}
}
