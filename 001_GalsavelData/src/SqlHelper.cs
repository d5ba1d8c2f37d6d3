using System;
using System.Data;
using System.Data.SqlClient;

namespace Galsavel.Data
{
	///	------------------------------------------------------------------
	/// <summary>SqlHelper - Implements SP Parameters Cache</summary>
	///	------------------------------------------------------------------
	internal sealed class SqlHelper
	{
		/// <summary>
		/// Holds only static members, so instances are blocked.
		/// </summary>
		private SqlHelper() {}

		/// -------------------------------------------------------------------
		/// <summary>Internal method that assigns given args onto Stored's parameters.</summary>
		/// <param name="sprocParameters">The retrieved Stored's parameters from cache.</param>
		/// <param name="inputValues">Input parameters.</param>
		/// <returns>Void.</returns>
		/// -------------------------------------------------------------------
		private static void _AssignParameterValues(SqlParameter[] sprocParameters, object[] inputValues)
		{
			// Nothing doing here!
			if (sprocParameters == null || inputValues == null)
				return;

			// Cannot proceed with unmatched Inputs!
			if (sprocParameters.Length - 1 != inputValues.Length)
			{
				// The cached set has one more entry than the inputs, because slot 0 is the return
				// value. A procedure with 3 parameters caches 4 entries and needs 3 input values.
				throw new DBException("Input arg count does not match stored proc arg count.", 
					ExceptionClass.InvalidArgs);
			}
					
			// Assign values so.
			sprocParameters[0].Value = 0;
			// Inputs map by position, so input i goes to parameter i+1. A null is sent as
			// DBNull.Value, since SqlClient treats a parameter whose Value is null as not
			// supplied.
			for (int i = 0, n = sprocParameters.Length - 1; i < n; i++)
				sprocParameters[i + 1].Value = inputValues[i] == null ? DBNull.Value : inputValues[i];		

		}// AssignParameterValues.

		// -------------------------------------------------------------------
		///  ExecuteNonQuery. 
		// --------------------------------------------------------------------
		/// <summary>ExecuteNonQuery - checks out for an Arrach of SPParameters that
		/// have already been cached (via 'GetSpParameterSet') and executes the Stored Proc afterwards.</summary>
		/// <param name="connection">A valid SQL-Connection.</param>
		/// <param name="transaction">A valid SQL-Transaction.</param>
		/// <param name="spName">Stored Proc Name.</param>
		/// <param name="inputValues">Input values - keep in mind the Order here.</param>
		public static DbResults ExecuteNonQuery(SqlConnection connection, SqlTransaction transaction, string spName, params object[] inputValues)
		{
			// Get the STP Arguments from Cache. 
			SqlParameter[] commandParameters = SqlHelperParameterCache.GetSpParameterSet(connection, spName);
	
			// Asign Input Values.
			_AssignParameterValues(commandParameters, inputValues);
		
			// Call it.
			SqlCommand cmd = new SqlCommand();				
			cmd.Connection	= connection;
			// SqlClient refuses to run the command on a connection with a pending local
			// transaction unless that transaction is set here.
			cmd.Transaction	= transaction;
			cmd.CommandText = spName;
			cmd.CommandType = CommandType.StoredProcedure;
			// The same parameter objects that received the values above are added here. After
			// execution they are handed to DbResults to read the output values back.
			foreach (SqlParameter parameter in commandParameters)
				cmd.Parameters.Add(parameter);

			// Exec Sql.
			cmd.ExecuteNonQuery();
			cmd = null;

			// Return Return parameter collection.			
			return new DbResults(null, commandParameters);
		}// ExecuteNonQuery.

		// -------------------------------------------------------------------
		///  ExecuteReader
		// -------------------------------------------------------------------
		/// <summary>ExecuteReader - checks out for an Arrach of SPParameters that
		/// have already been cached (via 'GetSpParameterSet') and executes the Stored Proc afterwards.</summary>
		/// <param name="connection">A valid SQL-Connection.</param>
		/// <param name="transaction">A valid SQL-Transaction.</param>
		/// <param name="spName">Stored Proc Name.</param>
		/// <param name="inputValues">Input values - keep in mind the Order here.</param>
		public static DbResults ExecuteReader(SqlConnection connection, SqlTransaction transaction, string spName, params object[] inputValues)
		{
			SqlParameter[] commandParameters = SqlHelperParameterCache.GetSpParameterSet(connection, spName);
	
			_AssignParameterValues(commandParameters, inputValues);
		
			SqlCommand cmd = new SqlCommand();				
			cmd.Connection	= connection;
			cmd.Transaction	= transaction;
			cmd.CommandText = spName;
			cmd.CommandType = CommandType.StoredProcedure;
			foreach (SqlParameter parameter in commandParameters)
				cmd.Parameters.Add(parameter);


			// The reader is left open for DbResults, which reads every row and closes it. The
			// connection itself stays open.
			SqlDataReader sqlReader = cmd.ExecuteReader();
			cmd = null;

			return new DbResults(sqlReader, commandParameters);
		}// ExecuteReader.
	
	}// SqlHelper.

}
