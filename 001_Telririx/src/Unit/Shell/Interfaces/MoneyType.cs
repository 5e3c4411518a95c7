/*
 * Kinds of money, None, Cash or EMoney, as passed with wallet pay events.
 */
namespace Telririx.Unit.Shell.Interfaces
{
    public enum MoneyType
    {
        None,
        Cash,
        EMoney
    }
}
