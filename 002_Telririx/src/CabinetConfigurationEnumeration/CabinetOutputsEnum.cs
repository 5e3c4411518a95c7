namespace CabinetConfigurationEnumeration
{
    /// <summary>
    /// The cabinet outputs of the large lamp's colour control, as the cabinets number their
    /// outputs.
    /// </summary>
    public static class CabinetOutputsEnum
    {
        public const short Lamp1Red = 24;
        public const short Lamp1Green = 25;
        public const short Lamp1Blue = 26;
    }
}
