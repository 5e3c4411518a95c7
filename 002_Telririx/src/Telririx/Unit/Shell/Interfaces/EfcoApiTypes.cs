namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// Types of the Efco library's parameter-block interface.
    /// </summary>
    public class EfcoApiTypes
    {
        public struct EfcoApiCoinPath
        {
        }

        public class EfcoApiInitialisationParameters
        {
        }
    }
}
