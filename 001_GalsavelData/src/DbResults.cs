using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;

namespace Galsavel.Data
{
	/// <summary>
	/// Serializable Recordead/DataTable. Can be accessed by multiple-threads! 
	/// </summary>
	[Serializable]
	public class DbResults
	{
		/// <summary>
		/// OuTPUT/InputOutput Parameters List. -- Left for backward compatibility!
		/// </summary>
        private Hashtable           _OutputParameters = null;
		/// <summary>
		/// Resulting DataTable! -- Left for backward compatibility!
		/// </summary>
        private DataTable			_DataTable = null;

		/// --------------------------------------------------------------------------------
		/// <summary>
		///  Creates and initializes a new DbResults Object with input- Sql-Statement/DataTable
		///  and Sql-Output - Parameters.
		/// </summary>
		/// <param name="sqlDataReader">Sql-Statement</param>
		/// <param name="sqlParameters">Sql-Output-Parameters</param>
		/// <returns>Void.</returns>
		/// --------------------------------------------------------------------------------
		public DbResults(SqlDataReader sqlDataReader, SqlParameter[] sqlParameters)
		{
			// Assign DataTable and OutputValues.
			this._DataTable  	 = _LoadDataTable (sqlDataReader);
			// The table is loaded, and the reader closed, before the parameters are read, because
			// SqlClient fills output and return values only once the reader is closed.
			this._OutputParameters = _LoadParameters(sqlParameters );
		}// DbResults

		// ---------------
		// Fields.
		// ---------------

		/// --------------------------------------------------------------------------------
		/// <summary>
		///  Property TABLE - "DataTable Resultset"
		/// </summary>
		/// --------------------------------------------------------------------------------
		public DataTable Table { get { return _DataTable; } }

		/// --------------------------------------------------------------------------------
		/// <summary>
		///  Property OUTPARAM - "Output Parameters !ORDINARY! Hashtable"
		/// </summary>
		/// --------------------------------------------------------------------------------
		public Hashtable OutParam { get { return _OutputParameters; } }

		/// --------------------------------------------------------------------------------
		/// <summary>
		///  Property RETURNVALUE - "Return value of the stored procedure"
		/// </summary>
		/// --------------------------------------------------------------------------------
		public int ReturnValue
		{
			// Needs an "@RETURN_VALUE" entry holding an int. A missing key or a DBNull value makes
			// this cast throw. The null-parameter path stores 0, so it reads 0.
			get { return (int) _OutputParameters["@RETURN_VALUE"]; }
		}

		// ---------------
		// Mehtods.
		// ---------------

		/// --------------------------------------------------------------------------------
		/// <summary>
		///  LoadDataTable loads a DataTable from a DataReader.
		/// </summary>
		/// <param name="sqlDataReader">The Sql-Datareader.</param>
		/// <returns>DataTable</returns>
		/// --------------------------------------------------------------------------------
		private DataTable _LoadDataTable(SqlDataReader sqlDataReader)
		{
			// cancle Operation.
			if (sqlDataReader == null)
				return null;
			
			// Create New Table obj.
			DataTable table = new DataTable("SQLTemp");
				
			// Load Sql-Data to obj (skip if no rows are there!).
			try {
			
				// This first Read both checks for rows and moves to the first one, which the
				// do-while then handles before reading again. A result with no rows gives a null
				// Table, not an empty one.
				if (!sqlDataReader.Read()) { sqlDataReader.Close(); return null; }
							
				// Table Headers.	
				for (int i=0; i < sqlDataReader.FieldCount; i++) {
					// Names are stored uppercased so the name indexer on DataRow, which also
					// uppercases, matches without regard to case. A repeated column name makes Add
					// throw, and the error goes on to the caller.
					table.ColumnNames.Add(sqlDataReader.GetName(i).ToUpper(), i);
				}
				
				// Table Rows.
				DataRow row;
				do {
					// All columns must be registered before this call, because a row's cell count
					// is fixed from ColumnNames.Count when it is created.
					row = table.NewRow();
					
					for (int i = 0; i < sqlDataReader.FieldCount; i++) { 
						// SQL NULLs arrive as DBNull.Value, not null.
						row[i] = sqlDataReader[i];
					}
				
					table.Rows.Add(row);
				} while (sqlDataReader.Read());

				// Close Reader.
				sqlDataReader.Close();

			// On an error too, so that the connection is free and the parameters are filled.
			} finally {
				sqlDataReader.Close();
			}
				
			// Return.
			return table;

		}// _LoadDataTable

		/// --------------------------------------------------------------------------------
		/// <summary>
		///  LoadParameters loads Parameters from a SqlParameter Collection. (i.e. gets back the
		///  Result-Output parameters from the InOut resultset !order is !important - the FIRST!
		///  parameter will be a ret value of the sproc - thus the index needs to be 0.)
		/// </summary>
		/// <param name="sqlParameters">The Sql-Parameter-Collection (including ReturnValue).</param>
		/// <returns>Hashtable</returns>
		/// --------------------------------------------------------------------------------
		private Hashtable _LoadParameters(SqlParameter[] sqlParameters)
		{
			// Create Hash table.
			Hashtable hashReturn = new Hashtable();

			// Return Dummy.
			if (sqlParameters == null) {
				// Force Retrun to Zero and Stop here!
				hashReturn.Clear();
				// Gives a table whose only entry is @RETURN_VALUE, set to 0.
				hashReturn["@RETURN_VALUE"] = 0;
			
			// Assign Params.
			}
			else {			
				for (int i = 0, n = sqlParameters.Length; i < n; i++) {
					// Keys keep the "@" prefix as the parameter names carry it. A repeated name
					// makes Add throw.
					hashReturn.Add(sqlParameters[i].ParameterName, sqlParameters[i].Value);
				}
			}// return
			
			// return.
			return hashReturn;	
		}// _LoadParameters

	}// DbResults.

}// ns
