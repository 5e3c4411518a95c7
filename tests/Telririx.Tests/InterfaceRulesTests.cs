/*
 * Checks rules of the interface types directly, without starting a shell: item lookup by value and
 * currency, change on an acceptor item, and the fallback of a coin mapping's dispenser path.
 */
using Telririx.Unit.Shell.Interfaces;
using Xunit;

namespace Telririx.Tests
{
    public class InterfaceRulesTests
    {
        [Fact]
        public void ItemsAreFoundByValueWithinTheirCurrency()
        {
            Assert.Equal("Note", ItemService.FindByValue(500).Form);
            Assert.Equal("GB0200", ItemService.FindByValue(200, CurrencyCode.GBP).Name);
            Assert.Null(ItemService.FindByValue(500, "EUR"));
            // No item has value 3, so the lookup returns null rather than throwing.
            Assert.Null(ItemService.FindByValue(3));
        }

        [Fact]
        public void AnAcceptorItemGivesChangeOnlyAboveItsCredit()
        {
            // Change is what the value exceeds the credit by, so 500 against 200 gives 300. Equal
            // values give 0.
            Assert.Equal(300, new AcceptorItem(AcceptorItemType.Note, 1, 500, 200, 1, 2, false, null, null).Change);
            Assert.Equal(0, new AcceptorItem(AcceptorItemType.Coin, 2, 100, 100, 1, 2, false, null, null).Change);
        }

        [Fact]
        public void ACoinWithoutADispenserPathGoesToTheCashbox()
        {
            // A dispenser path of 0 falls back to the second argument, 3. A nonzero path, 2, is
            // kept.
            Assert.Equal(3, new CoinMapping(100, 3, 0).DispenserPath);
            Assert.Equal(2, new CoinMapping(100, 3, 2).DispenserPath);
        }
    }
}
