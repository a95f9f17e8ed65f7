using System;

sealed partial class DecodedString
{
    // variables
    private string value = String.Empty;

    // constructors
    public DecodedString(string in_sdata)
    {
        // assign
        value = p(in_sdata);
    }
}
