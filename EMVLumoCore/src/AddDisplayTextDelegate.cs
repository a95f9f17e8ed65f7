/*
 * Defines an assembly-internal callback signature taking two integer IDs and display text.
 */
namespace fi.zenleren
{
    delegate void AddDisplayTextDelegate(int DisplaytextSourceID, int DisplaytextID, string DisplayText);
}
