// Stand-in for the Epic 950 ticket printer's COM control (POSPRINTERLib): the printer's interface,
// with the members Epic950Form calls. See POSPrinterClass.
namespace POSPRINTERLib
{
    public interface POSPrinter
    {
        int OpenPort(string port, string setup);
        int PortState();
        int SendString(string data, int length);
        string ReadString(int timeout);
        int SendDataArr(byte[] data, int length);
    }
}
