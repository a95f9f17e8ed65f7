using System.Collections;

namespace fi.zenleren.EMVLumoUtil
{
    /// <summary>
    /// Container class for display related things.
    /// </summary>
	public class DoDisplay
	{
		public bool ClearScreen;
		public bool Active;
		/// <summary>
		/// Holds DisplayRow items. GetRows casts each one, so any other type added here makes it
		/// throw.
		/// </summary>
		public ArrayList Rows = new ArrayList();

		public DoDisplay()
		{
		}

		/// <summary>
		/// Get display rows
		/// </summary>
		/// <returns></returns>
		public DisplayRow[] GetRows()
		{
			// no rows to process -> return null
			if (Rows.Count == 0) return null;
			
			DisplayRow[] row = new DisplayRow[Rows.Count];

			for (int i=0;i<Rows.Count;i++)
			{
				row[i] = (DisplayRow)Rows[i];
			}
			return row;
		}
	}

}
