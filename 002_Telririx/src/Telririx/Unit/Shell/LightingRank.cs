namespace Telririx.Unit.Shell
{
    /// <summary>
    /// The cabinet output that switches the cabinet lighting on and off.
    /// </summary>
    public static class LightingRank
    {
        public const short LightingRanks = 21;
    }
}
