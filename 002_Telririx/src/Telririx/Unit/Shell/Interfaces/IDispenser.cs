using System.Collections.Generic;

namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// A device that pays items out; Dispense blocks until the payout ends.
    /// </summary>
    public interface IDispenser : IDevice
    {
        event ItemDispensedHandler ItemDispensed;

        List<DispenserItem> DispenserItems { get; set; }

        DispenserItem CreateDispenserItem(DispenserItemType type, int id, int value, IItemStore itemStore);

        DispenseResult Dispense(DispenseArgs dispenseArgs);

        DispensabilityResult DetermineDispensability(object dispensabilityObject);

        int GetMaxItems(int itemId);

        int GetNumItems(int itemId);

        void SetNumItems(int itemId, int nitems);
    }
}
