/*
 * Handlers for items accepted, dispensed and escrowed, plus meter status codes where zero is OK
 * and the others name a missing, dead or failed meter.
 */
namespace Telririx.Unit.Shell.Interfaces
{
    public delegate void ItemAcceptedHandler(object sender, ItemAcceptedArgs args);
    
    public delegate void ItemDispensedHandler(object sender, ItemDispensedArgs args);
    
    public delegate void ItemEscrowedHandler(object sender, ItemEscrowedArgs args);
    
    public enum MeterStatusId
    {
        OK = 0,
        Missing = 1,
        Died = 2,
        Failed = 3,
    }
}
