/*
 * Moves data between XML files, DataSets and flat arrays: LoadData reads a file into a new
 * DataSet, CopyTable adds a copy of a table under a new name, and DataSetToArray flattens the
 * first table.
 */
using System.Data;

namespace PeldeRia.Utility
{
	/// <summary>
	/// Summary description for DBHelper.
	/// </summary>
	public class DBHelper
	{
		public static DataSet LoadData(string sFileName)
		{
			DataSet ds = new DataSet();
			ds.ReadXml(sFileName , XmlReadMode.Auto);
			return ds;
		}

		/// <summary>
		/// Only column names and types are copied, not keys or constraints; rows are copied by
		/// column position, and an existing table named sTableName makes Add throw.
		/// </summary>
		public static void CopyTable(DataSet ds, DataTable tblSrc, string sTableName)
		{
			DataTable tbl = ds.Tables.Add(sTableName);

			foreach(DataColumn col in tblSrc.Columns)
			{
				DataColumn c = tbl.Columns.Add();
                c.ColumnName = col.ColumnName;
                c.DataType = col.DataType;
			}

			int nColumnCount = tbl.Columns.Count;

			foreach (DataRow row in tblSrc.Rows)
			{
				DataRow r = tbl.NewRow();
				for (int i=0; i<nColumnCount; i++)
					r[i] = row[i];
				tbl.Rows.Add(r);
			}
		}
		public static object[] DataSetToArray(DataSet ds)
		{
			DataTable tbl = ds.Tables[0];
			int nRows = tbl.Rows.Count;
			int nColumns = tbl.Columns.Count;

			if (nRows==0 || nColumns==0)
				return null;

			// Values are laid out row by row, so with 3 columns the cell at row 1, column 2 lands
			// at 1*3+2 = 5; an empty table gives null instead of an empty array.
			object[] arrValues = new object[nRows*nColumns];

			for (int i=0; i<nRows; i++)
			{
				DataRow row = tbl.Rows[i];
				for (int j=0; j<nColumns; j++)
					arrValues[i*nColumns+j] = row[j];
			}
			return arrValues;
		}
	}
}
