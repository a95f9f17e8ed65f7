namespace fi.zenleren.EMVLumoUtil
{
    /// <summary>
    /// One row of a DoDisplay, as the DoDisplay XML's RowText gives it.
    /// </summary>
    public class DisplayRow
    {
        public int Row;
        public bool Inverse;
        public string Alignment = "";
        public string Text = "";
    }
}
