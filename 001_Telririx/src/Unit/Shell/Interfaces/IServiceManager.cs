namespace Telririx.Unit.Shell.Interfaces
{
    public interface IServiceManager
    {
        /// <summary>
        /// Adds a service item.
        /// </summary>
        /// <param name='item'>
        /// The service item.
        /// </param>
        void AddServiceItem(ServiceItem item);
    }
}
