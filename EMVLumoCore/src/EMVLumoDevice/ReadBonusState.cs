namespace fi.zenleren.EMVLumoDevice
{
    /// <summary>
    /// The explicit values fix the integer each state converts to.
    /// </summary>
    public enum ReadBonusState
    {
        DontRead = -1,
        TryToRead = 0,
        AlreadyRead = 1
    }
}
