namespace Telririx.Unit.Shell.Interfaces
{
  /// <summary>
  /// A logical hopper, that may consist of a single physical hopper.
  /// </summary>
  public class CashStore
  {
    /// <summary>
    /// All state is set in the constructor and exposed read-only. Value starts at 0 and no member
    /// here changes it.
    /// </summary>
    private int _id;
    private string _name;
    private int _value;
    private int _limit;

    public CashStore(int id, string name, int limit)
    {
      _id = id;
      _name = name;
      _limit = limit;
      _value = 0;
    }

    /// <summary>
    /// The unique id of this hopper.
    /// </summary>
    public int Id
    {
      get { return _id; }
    }

    /// <summary>
    /// The name of this hopper, e.g. GB0002
    /// </summary>
    public string Name
    {
      get { return _name; }
    }

    /// <summary>
    /// Returns the limit given to the constructor.
    /// </summary>
    public int Capacity
    {
      get { return _limit; }
    }

    public int Value
    {
      get { return _value; }
    }
  }
}
