using System.Collections.Generic;

namespace Telririx.Unit.Shell.Interfaces
{
  /// <summary>
  /// Machine hardware: digital inputs and outputs, coin and note acceptors, hoppers, meters and
  /// devices; hardware changes are reported as events.
  /// </summary>
  public interface IIO
  {
    /// <summary>
    /// Raised from the IO thread, so handlers may run off the UI thread.
    /// </summary>
    event InputsChangedHandler InputsChanged;

    event ItemAcceptedHandler ItemAccepted;

    event ItemEscrowedHandler ItemEscrowed;

    event ItemDispensedHandler ItemDispensed;

    event CashInHandler CashInserted;

    event CashOutHandler CashDispensed;

    event PayCompletedHandler PayCompleted;

    event CoinAcceptorStatusHandler CoinAcceptorStatusChanged;

    event NoteAcceptorStatusHandler NoteAcceptorStatusChanged;

    event CoinDispenserStatusHandler CoinDispenserStatusChanged;

    /// <summary>
    /// Initialize the IO.
    /// </summary>
    /// <param name='varsRoot'>
    /// Root folder for variable data.
    /// </param>
    void Initialize(string varsRoot);
    
    /// <summary>
    /// Call Stop first so no events fire during teardown.
    /// </summary>
    void Dispose();

    /// <summary>
    /// Start IO thread.
    /// </summary>
    void Start();

    /// <summary>
    /// Stops IO event thread.
    /// </summary>
    void Stop();

    /// <returns>
    /// The inputs.
    /// </returns>
    uint GetInputs();

    /// <returns>
    /// The outputs.
    /// </returns>
    ulong GetOutputs();

    /// <returns>
    /// The output.
    /// </returns>
    /// <param name='i'>
    /// Output index.
    /// </param>
    byte GetOutput(int i);

    /// <param name='outputNo'>
    /// Output number.
    /// </param>
    /// <param name='state'>
    /// Output state.
    /// </param>
    void SetOutputState(short outputNo, byte state);

    /// <summary>
    /// Drives a physical output directly rather than through the output state table.
    /// </summary>
    void SetPhysicalOutput(int outputNumber);

    void UnsetPhysicalOutput(int outputNumber);

    /// <param name='coins'>
    /// Amount to pay.
    /// </param>
    int PayStart(int coins);

    /// <returns>The coin acceptor.</returns>
    CoinAcceptor GetCoinAcceptor();

    /// <returns>The note acceptor.</returns>
    NoteAcceptor GetNoteAcceptor();

    /// <summary>
    /// Returns a status code from the device layer.
    /// </summary>
    int SetDeviceKey(string key);

    /// <returns>The coin dispenser status.</returns>
    PayStatus GetCoinDispenserStatus(int id);

    /// <summary>
    /// Meter counters are addressed by a byte index.
    /// </summary>
    int GetCounterValue(byte id);

    void CounterAdd(byte id, int amount);

    /// <returns>The dispense.</returns>
    DispenseResult Dispense(DispenseArgs dispenseArgs);

    /// <summary>
    /// Holds both hardware devices and soft devices made with CreateDevice; RemoveSoftDevices
    /// clears only the latter.
    /// </summary>
    List<IDevice> Devices { get; }

    void RemoveSoftDevices();

    /// <summary>
    /// A null parentDevice makes a top level device; configuration is specific to the device model.
    /// </summary>
    IDevice CreateDevice(DeviceType deviceType, DeviceModel deviceModel, string name, IDevice parentDevice, object configuration);

    /// <summary>
    /// Gets or sets the host.
    /// </summary>
    /// <value>The host.</value>
    IIOHost IOHost { get; set; }
  }
}
