using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

namespace Galsavel.Data
{
	///	------------------------------------------------------------------
	/// <summary>SqlHelperParameterCache - Discovers a Stored Proc's parameters once and caches them.</summary>
	///	------------------------------------------------------------------
	internal sealed class SqlHelperParameterCache
	{
		/// <summary>
		/// Holds only static members, so instances are blocked.
		/// </summary>
		private SqlHelperParameterCache() {}

		/// <summary>
		/// Keys are server, database and Stored Proc name, so a proc of the same name in another
		/// database or on another server gets its own entry.
		/// </summary>
		private static Hashtable	_ParamCache = Hashtable.Synchronized(new Hashtable());

		/// -------------------------------------------------------------------
		/// <summary>Discovers the Stored's parameters, the return value first.</summary>
		/// <param name="connection">A valid SQL-Connection.</param>
		/// <param name="spName">Stored Proc Name.</param>
		/// <returns>SqlParameter[].</returns>
		/// -------------------------------------------------------------------
		private static SqlParameter[] _DiscoverSpParameterSet(SqlConnection connection, string spName)
		{
			// Discovered on a clone, since the connection itself may hold a pending transaction
			// that a command without it is refused on.
			using (SqlConnection clone = (SqlConnection) ((ICloneable) connection).Clone())
			{
				clone.Open();
				clone.ChangeDatabase(connection.Database);

				SqlCommand cmd = new SqlCommand(spName, clone);
				cmd.CommandType = CommandType.StoredProcedure;
				SqlCommandBuilder.DeriveParameters(cmd);

				SqlParameter[] discoveredParameters = new SqlParameter[cmd.Parameters.Count];
				cmd.Parameters.CopyTo(discoveredParameters, 0);
				return discoveredParameters;
			}
		}// _DiscoverSpParameterSet.

		/// -------------------------------------------------------------------
		/// <summary>GetSpParameterSet - Returns copies of the Stored's cached parameters; slot 0 is
		/// the return value.</summary>
		/// <param name="connection">A valid SQL-Connection.</param>
		/// <param name="spName">Stored Proc Name.</param>
		/// <returns>SqlParameter[].</returns>
		/// -------------------------------------------------------------------
		public static SqlParameter[] GetSpParameterSet(SqlConnection connection, string spName)
		{
			string hashKey = connection.DataSource + ":" + connection.Database + ":" + spName;

			SqlParameter[] cachedParameters = (SqlParameter[]) _ParamCache[hashKey];
			if (cachedParameters == null)
			{
				cachedParameters = _DiscoverSpParameterSet(connection, spName);
				_ParamCache[hashKey] = cachedParameters;
			}

			// Every call gets its own copies: a parameter belongs to one command only, and the
			// caller reads its output values back.
			SqlParameter[] clonedParameters = new SqlParameter[cachedParameters.Length];
			for (int i = 0, n = cachedParameters.Length; i < n; i++)
				clonedParameters[i] = (SqlParameter) ((ICloneable) cachedParameters[i]).Clone();

			return clonedParameters;
		}// GetSpParameterSet.

	}// SqlHelperParameterCache.

}
