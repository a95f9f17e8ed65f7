/*
 * Holds six public DoDisplay instances, each created with the object so none starts null, and any
 * of them can be read or replaced by callers.
 */
namespace fi.zenleren.EMVLumoUtil
{
	/// <summary>
	/// Summary description for ChangeableTexts.
	/// </summary>
	public class ChangeableTexts
	{
		public DoDisplay PreBonusCardText = new DoDisplay();
		public DoDisplay PrePaycardText = new DoDisplay();
		public DoDisplay OKText = new DoDisplay();
		public DoDisplay NOKText = new DoDisplay();
		public DoDisplay WaitingWithBonusCardText = new DoDisplay();
		public DoDisplay WaitingWithPaycardText = new DoDisplay();

		public ChangeableTexts()
		{

		}
	}
}
