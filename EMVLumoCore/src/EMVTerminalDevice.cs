namespace fi.zenleren.EMVLumoTerminal
{
    /// <summary>
    /// Holds the card entry modes EMVLumoAx casts its own to by number.
    /// </summary>
    public class EMVTerminalDevice
    {
        public enum CardEntryModes
        {
            CombinedReader = 0,
            ManualEntry = 1,
        }
    }
}
