/*
 * Logger contract opened on a host and file, written to, then closed.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public interface ILogger
  {
    void Open(string host, string fileName);

    void Write(string data);

    void Close();
  }
}
