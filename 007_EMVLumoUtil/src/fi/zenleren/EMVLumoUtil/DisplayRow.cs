namespace fi.zenleren.EMVLumoUtil
{
    /// <summary>
    /// One row of a DoDisplay. No member of it is used by the code.
    /// </summary>
    public class DisplayRow
    {
    }
}
