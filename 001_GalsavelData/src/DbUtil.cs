/*
 * Runs stored procedures against SQL Server and manages nested transactions whose state lives in a
 * per-thread slot, so every DbUtil instance used on one thread shares the same open transaction.
 * BeginTransaction creates or reuses the thread's TransContext. The outermost call opens its
 * connection and transaction, and each nested call adds a savepoint. Commit and Rollback unwind
 * one level and release the context at the outermost level. ExecuteQuery and ExecuteNonQuery use
 * that context's connection and transaction when one exists, and otherwise open, use and close a
 * connection of their own. Optional performance counters, created in the static constructor from
 * an application setting, record connection, transaction and call activity.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;

namespace Galsavel.Data
{
	/// <summary>
	/// This is a database utility class that exposes methods to handle simple queries,
	/// stored procedures and transactions. The execute methods are uniform calls which give 
	/// 'DbResults' as the result irrespective of the kind of database call made. A transaction
	/// is visible across calls made on the same thread.
	/// </summary>	
	public class DbUtil
	{
		#region PerfCounter Member Creators and Accessors

		/// <summary>
		/// Counters stay null unless the static constructor enables them; _ModifyCounter returns
		/// early on null, so with counters off every counter update is a no-op.
		/// </summary>
		private static PerformanceCounter _totalOpenConns = null;		
		private static PerformanceCounter _totalOpenTrans = null;
		private static PerformanceCounter _avgDurationTrans = null;
		private static PerformanceCounter _avgDurationBaseTrans= null;
		private static PerformanceCounter _totalNestedTrans = null;		
		private static PerformanceCounter _rateCountTransCommits = null;		
		private static PerformanceCounter _rateCountTransRollbacks = null;		
		private static PerformanceCounter _rateCountQueryCalls = null;		
		/// <summary>
		/// Each query call adds its elapsed DateTime ticks to this counter and one to
		/// AvgDurationBaseQueryCall, so total ticks divided by the base count gives the mean
		/// duration; the non-query pair works the same way.
		/// </summary>
		private static PerformanceCounter _avgDurationQueryCall = null;
		private static PerformanceCounter _avgDurationBaseQueryCall = null;
		private static PerformanceCounter _rateCountNonQueryCalls = null;		
		private static PerformanceCounter _avgDurationNonQueryCall = null;
		private static PerformanceCounter _avgDurationBaseNonQueryCall = null;	
		private static PerformanceCounter _rateRowCountQueryCalls = null;		
		private static PerformanceCounter _rateRowCountNonQueryCalls = null;

		/// <summary>
		/// These internal accessors are what the transaction and execute methods pass to
		/// _ModifyCounter.
		/// </summary>
		static internal PerformanceCounter TotalOpenCons
		{ 
			get {return _totalOpenConns;}
			set {lock (_totalOpenConns) {_totalOpenConns = value;}}
		}
		static internal PerformanceCounter TotalOpenTrans
		{ 
			get {return _totalOpenTrans;}
			set {lock (_totalOpenTrans) {_totalOpenTrans = value;}}
		}
		static internal PerformanceCounter AvgDurationTrans
		{ 
			get {return _avgDurationTrans;}
			set {lock (_avgDurationTrans) {_avgDurationTrans = value;}}
		}
		static internal PerformanceCounter AvgDurationBaseTrans
		{ 
			get {return _avgDurationBaseTrans;}
			set {lock (_avgDurationBaseTrans) {_avgDurationBaseTrans = value;}}
		}
		static internal PerformanceCounter TotalNestedTrans
		{ 
			get {return _totalNestedTrans;}
			set {lock (_totalNestedTrans) {_totalNestedTrans = value;}}
		}
		static internal PerformanceCounter RateCountTransCommits
		{ 
			get {return _rateCountTransCommits;}
			set {lock (_rateCountTransCommits) {_rateCountTransCommits = value;}}
		}
		static internal PerformanceCounter RateCountTransRollbacks
		{ 
			get {return _rateCountTransRollbacks;}
			set {lock (_rateCountTransRollbacks) {_rateCountTransRollbacks = value;}}
		}
		static internal PerformanceCounter RateCountQueryCalls
		{ 
			get {return _rateCountQueryCalls;}
			set {lock (_rateCountQueryCalls) {_rateCountQueryCalls = value;}}
		}
		static internal PerformanceCounter AvgDurationQueryCall
		{ 
			get {return _avgDurationQueryCall;}
			set {lock (_avgDurationQueryCall) {_avgDurationQueryCall = value;}}
		}
		static internal PerformanceCounter AvgDurationBaseQueryCall
		{ 
			get {return _avgDurationBaseQueryCall;}
			set {lock (_avgDurationBaseQueryCall) {_avgDurationBaseQueryCall = value;}}
		}
		static internal PerformanceCounter RateCountNonQueryCalls
		{ 
			get {return _rateCountNonQueryCalls;}
			set {lock (_rateCountNonQueryCalls) {_rateCountNonQueryCalls = value;}}
		}
		static internal PerformanceCounter AvgDurationNonQueryCall
		{ 
			get {return _avgDurationNonQueryCall;}
			set {lock (_avgDurationNonQueryCall) {_avgDurationNonQueryCall = value;}}
		}
		static internal PerformanceCounter AvgDurationBaseNonQueryCall
		{ 
			get {return _avgDurationBaseNonQueryCall;}
			set {lock (_avgDurationBaseNonQueryCall) {_avgDurationBaseNonQueryCall = value;}}
		}
		static internal PerformanceCounter RateRowCountQueryCalls
		{ 
			get {return _rateRowCountQueryCalls;}
			set {lock (_rateRowCountQueryCalls) {_rateRowCountQueryCalls = value;}}
		}
		static internal PerformanceCounter RateRowCountNonQueryCalls
		{ 
			get {return _rateRowCountNonQueryCalls;}
			set {lock (_rateRowCountNonQueryCalls) {_rateRowCountNonQueryCalls = value;}}
		}

		static DbUtil()
		{
			//Counters are only created when switched on in the application settings
			string perfSwitch = ConfigurationSettings.AppSettings["Galsavel.DbUtil.PerfCounters.Switch"];
			// Only a trimmed value of ON in any letter case, or 1, enables counters: " on " and
			// "1" pass, while "true" or a missing setting leaves every counter null.
			if (perfSwitch == null || (perfSwitch.Trim().ToUpper() != "ON" && perfSwitch.Trim() != "1"))
				return;

			// Each counter is created through _CreateCounter, which sets its raw value to 0, so
			// counts start from zero when this type is initialized.
			if (_totalOpenConns == null)
				_totalOpenConns = _CreateCounter("Open Connections Count");
			if (_totalOpenTrans == null)
				_totalOpenTrans = _CreateCounter("Open Transactions Count");
			if (_avgDurationTrans == null)
				_avgDurationTrans = _CreateCounter("Transactions Average Duration");
			if (_avgDurationBaseTrans == null)
				_avgDurationBaseTrans = _CreateCounter("Transactions Average Duration Base");
			if (_totalNestedTrans == null)
				_totalNestedTrans = _CreateCounter("Open Nested Transactions Count");
			if (_rateCountTransCommits == null)
				_rateCountTransCommits = _CreateCounter("Transaction Commits Count Rate");
			if (_rateCountTransRollbacks == null)
				_rateCountTransRollbacks = _CreateCounter("Transaction Rollbacks Count Rate");
			if (_rateCountQueryCalls == null)
				_rateCountQueryCalls = _CreateCounter("Query Calls Count Rate");
			if (_avgDurationQueryCall == null)
				_avgDurationQueryCall = _CreateCounter("Query Call Average Duration");
			if (_avgDurationBaseQueryCall == null)
				_avgDurationBaseQueryCall = _CreateCounter("Query Call Average Duration Base");
			if (_rateCountNonQueryCalls == null)
				_rateCountNonQueryCalls = _CreateCounter("Non Query Calls Count Rate");
			if (_avgDurationNonQueryCall == null)
				_avgDurationNonQueryCall = _CreateCounter("Non Query Call Average Duration");
			if (_avgDurationBaseNonQueryCall == null)
				_avgDurationBaseNonQueryCall = _CreateCounter("Non Query Call Average Duration Base");
			if (_rateRowCountQueryCalls == null)
				_rateRowCountQueryCalls = _CreateCounter("Query Calls RowCount Rate");
			if (_rateRowCountNonQueryCalls == null)
				_rateRowCountNonQueryCalls = _CreateCounter("Non Query Calls RowCount Rate");
		}

		/// <summary>
		/// The counter is writable and starts at 0 on the local machine. Setting RawValue needs the
		/// "Galsavel.Data.DbUtil" category and this counter name to exist already, otherwise the type
		/// initializer fails.
		/// </summary>
		private static PerformanceCounter _CreateCounter(string counterName)
		{
			PerformanceCounter counter = new PerformanceCounter();
			counter.CategoryName = "Galsavel.Data.DbUtil";
			counter.CounterName = counterName;
			counter.MachineName = ".";
			counter.ReadOnly = false;
			counter.RawValue = 0;
			return counter;
		}
		#endregion

		/// <summary>
		/// Used for every connection this class opens and parsed by _GetDatabaseName when a caller
		/// gives no database name; set by the constructors or Init.
		/// </summary>
		private string _connectionString = "";				

		/// <summary>
		/// Reads the context from a named data slot of the current thread, keyed by the
		/// TransContext type name, so the result is null on any thread that has no transaction
		/// started through this class.
		/// </summary>
		private TransContext _GetMainTransContext()
		{
			return (TransContext)Thread.GetData(Thread.GetNamedDataSlot(typeof(TransContext).ToString()));
		}

		/// <summary>
		/// Called by BeginTransaction: a context already on this thread is returned unchanged, so
		/// the new key becomes a nested level of it.
		/// </summary>
		private TransContext _GetNewTransContext(string transactionKey)
		{
			// If a main transaction still exists pass it on	

			TransContext transContext = _GetMainTransContext();			

			if (transContext != null)
			{
				return transContext;
			}

			// A new context gets an unopened connection built from this instance's connection
			// string; it is stored in the thread slot here, and BeginTransaction opens the
			// connection afterwards.
			transContext = new TransContext(transactionKey);
			transContext.SqlConnection = new SqlConnection(_connectionString);
			Thread.SetData (Thread.GetNamedDataSlot(typeof(TransContext).ToString()), transContext);
							
			return transContext;
		}		

		/// <summary>
		/// Destroys the current thread's context and clears the slot, so later calls on this thread
		/// see no transaction; with no context it does nothing.
		/// </summary>
		private void _DestroyTransContext()
		{
			TransContext transContext = (TransContext)Thread.GetData(Thread.GetNamedDataSlot(typeof(TransContext).ToString()));
			if(transContext != null)
			{				
				transContext.Destroy();
				Thread.SetData (Thread.GetNamedDataSlot(typeof(TransContext).ToString()), null);			
			}
		}
		
		private string _GetDatabaseName()
		{		
			// Uppercases and removes spaces before searching, so the name comes back uppercase and
			// without spaces: "Server=s; Initial Catalog=Sales Db; uid=u" becomes
			// "SERVER=S;INITIALCATALOG=SALESDB;UID=U" and yields "SALESDB".
			string str = _connectionString.ToUpper().Replace(" ",string.Empty);
			int index = str.IndexOf("INITIALCATALOG=");
			if(index == -1)
			{
				//In case the connection string is not initialized to have a dbName
				throw new DBException("Connection String not in Expected format, Please specify a connection string of the format: Server=<server>; Initial Catalog=<db>; uid=<user>; pwd=<pass>", ExceptionClass.InvalidArgs);
			}
			index +="INITIALCATALOG=".Length;
			str = str.Substring(index);
			int end = str.IndexOf(";");
			// When the catalog is the last entry with no trailing semicolon, the rest of the
			// string is the name.
			return end == -1 ? str : str.Substring(0, end);
		}

		#region Constructors

		/// <summary>
		/// Keeps any transaction context already on this thread, so objects created inside an open
		/// transaction join it.
		/// </summary>
		protected DbUtil(string connectionString)
		{
			_connectionString = connectionString;			
			//Do not Destroy any existing TransContext, this will be reused as a previous Transaction Context will exist
					
		}

		/// <summary>
		/// With isNewContext true, any transaction context on the calling thread is destroyed
		/// first, so later calls on this thread start outside a transaction.
		/// </summary>
		protected DbUtil(string connectionString, bool isNewContext)
		{
			_connectionString = connectionString;			

			if (isNewContext)
				_DestroyTransContext();

		}

		~DbUtil()
		{
			_DestroyTransContext();
		}

		#endregion

		#region _null functions

		/// <summary>
		/// Replaces the connection string after construction; an existing transaction context keeps
		/// the connection it was built with.
		/// </summary>
		protected void Init(string connectionString)
		{
			_connectionString = connectionString;			
		}

		/// <summary>
		/// Maps a sentinel value to null for use as a stored procedure argument:
		/// _null(int.MinValue) gives null, _null(5) gives a boxed 5. The decimal, Guid and DateTime
		/// overloads use decimal.MinValue, Guid.Empty and DateTime.MinValue.
		/// </summary>
		protected object _null(int intVal)
		{
			if (intVal == int.MinValue)
				return null;
			else
				return intVal;
		}
	
		protected object _null(decimal decimalVal)
		{
			if (decimalVal == decimal.MinValue)
				return null;
			else
				return decimalVal;
		}

		protected object _null(Guid guidVal)
		{
			if (guidVal == Guid.Empty)
				return null;
			else
				return guidVal;
		}

		protected object _null(DateTime dateTimeVal)
		{
			if (dateTimeVal == DateTime.MinValue)
				return null;
			else
				return dateTimeVal;
		}

		/// <summary>
		/// Turns a DBNull read from a result into the caller's default; any other value, including
		/// a plain null, is returned unchanged.
		/// </summary>
		public static object IsNull(object dbValue, object defaultValue)
		{
			if (dbValue == System.DBNull.Value)
				return defaultValue;
			else
				return dbValue;
		}

		#endregion
		
		#region Transaction Handling

		/// <summary>
		/// Reports the nesting depth of this thread's transaction: 0 with no context, 1 after one
		/// BeginTransaction, 2 after a nested one.
		/// </summary>
		public int CurrentTransactionLevel
		{
			get
			{
				TransContext transContext = _GetMainTransContext();
				return transContext == null ? 0 : transContext.NestingLevel;
			}
		}

		public string BeginTransaction()
		{			
			// The key names the transaction or savepoint and must be passed back to Commit or
			// Rollback. A GUID string has 36 characters; keeping the first 30 and adding brackets
			// gives a 32-character key, the longest name SQL Server accepts for a transaction or
			// savepoint.
			string transactionKey = System.Guid.NewGuid().ToString();
			transactionKey = "[" + transactionKey.Substring(0,System.Math.Min(transactionKey.Length,30)) + "]";

			try
			{				
				TransContext transContext = _GetNewTransContext(transactionKey);

				// The context decides from the key whether this call is the outermost one; only
				// then is a real SqlTransaction started on the context's connection.
				if (transContext.IsOutermostTransaction(transactionKey))				
				{
					//Make sure that this is not a Nested Transaction(if a functional conn object exists),
					//if not Create a New Connection
					if (transContext.SqlConnection.State != ConnectionState.Open)					
					{
						// The open-connection counter is raised only when this call opened the
						// connection itself.
						transContext.SqlConnection.Open();
						_ModifyCounter(TotalOpenCons, true);
					}
					transContext.SqlTransaction = transContext.SqlConnection.BeginTransaction(transactionKey);
					_ModifyCounter(TotalOpenTrans, true);
				}
				else				
				{					
					// A nested call reuses the outer SqlTransaction and marks a savepoint named by
					// the new key, which Rollback can return to without ending the outer
					// transaction.
					transContext.SqlTransaction.Save(transactionKey);					
				}
				// The level rises on each successful call; levels above 1 are also counted as
				// nested transactions, and Commit or Rollback lowers them again.
				transContext.NestingLevel++;
				if (transContext.NestingLevel > 1)
				{
					_ModifyCounter(TotalNestedTrans, true);
				}

				return transactionKey;
			}
			catch (DBException)
			{
				// DBExceptions pass through unwrapped; other failures are wrapped below with the
				// original as inner exception.
				throw;
			}
			catch (Exception ex)
			{
				// A failed outermost call drops its context, so that the next call starts afresh. A
				// connection that did not open was never counted.
				TransContext transContext = _GetMainTransContext();
				if (transContext != null && transContext.IsOutermostTransaction(transactionKey))
				{
					if (transContext.SqlConnection.State != ConnectionState.Open)
						transContext.SqlConnection = null;
					_DestroyTransContext();
				}
				throw new DBException("DBUtil.BeginTransaction(): " + ex.Message, ExceptionClass.Internal, ex);
			}
		}

		//Rollback(string transactionKey),  where transactionKey=> This is auto generated by BeginTransaction()
		public void Rollback(string transactionKey)
		{
			try			
			{
				TransContext transContext = _GetMainTransContext();

				if (transContext == null)
					throw new Exception("Transaction Context does not exist. Required for a Rollback()");

				// Rolls back to the given name: for the outermost key this ends the whole
				// transaction, for a nested key it undoes work since that savepoint while the
				// outer transaction stays open.
				transContext.SqlTransaction.Rollback(transactionKey);

				if (transContext.IsOutermostTransaction(transactionKey))					
				{
					_ModifyCounter(TotalOpenTrans, false);
					_DestroyTransContext();
				}
				else				
				{					
					// A nested rollback leaves the connection and transaction in place and only
					// lowers the level, so the caller can continue and later commit or roll back
					// the outer key.
					transContext.NestingLevel--;
					_ModifyCounter(TotalNestedTrans, false);
				}

				_ModifyCounter(RateCountTransRollbacks, true);
			}
			catch (DBException)
			{
				throw;
			}
			catch (Exception ex)
			{
				// A failed outermost rollback ends the transaction too: its context is released.
				TransContext transContext = _GetMainTransContext();
				if (transContext != null && transContext.IsOutermostTransaction(transactionKey))
				{
					_ModifyCounter(TotalOpenTrans, false);
					_DestroyTransContext();
				}
				throw new DBException("DBUtil.Rollback(): " + ex.Message, ExceptionClass.Internal, ex);
			}
		}

		//Commit(string transactionKey), where transactionKey=> This is auto generated by BeginTransaction()
		public void Commit(string transactionKey)
		{
			try			
			{
				TransContext transContext = _GetMainTransContext();

				if (transContext == null)
					throw new Exception("Transaction Context does not exist. Required for a Commit()");


				// Only the outermost Commit writes to the database; a nested Commit just lowers
				// the level, and its work still depends on the outer Commit or a later Rollback.
				if (transContext.IsOutermostTransaction(transactionKey))				
				{
					transContext.SqlTransaction.Commit();
					_ModifyCounter(TotalOpenTrans, false);
					
					_DestroyTransContext();
				}
				else
				{					
					transContext.NestingLevel--;
					_ModifyCounter(TotalNestedTrans, false);
				}

				_ModifyCounter(RateCountTransCommits, true);
			}
			catch (Exception ex)
			{
				// A failed outermost commit ends the transaction too: its context is released.
				TransContext transContext = _GetMainTransContext();
				if (transContext != null && transContext.IsOutermostTransaction(transactionKey))
				{
					_ModifyCounter(TotalOpenTrans, false);
					_DestroyTransContext();
				}
				// This method has no separate DBException clause, so every failure here, a
				// DBException included, is wrapped in a new DBException.
				throw new DBException("DBUtil.Commit(): " + ex.Message, ExceptionClass.Internal, ex);
			}
		}

		#endregion

		#region Execution Functions

		/// <summary>
		/// Applies a one-step change to a counter; null counters are skipped and any exception from
		/// the counter is caught, so counter trouble does not reach the database call that
		/// triggered it.
		/// </summary>
		internal static void _ModifyCounter(PerformanceCounter counter, bool increment)
		{
			if (counter == null)
				return;
			try
			{
				if (increment)
					counter.Increment();
				else
					counter.Decrement();
			}
			catch 
			{counter = null;}
		}

		/// <summary>
		/// Adds a signed amount, used for elapsed ticks and row counts, with the same null and
		/// exception handling as the one-step overload.
		/// </summary>
		internal static void _ModifyCounter(PerformanceCounter counter, long incrementVal)
		{
			if (counter == null)
				return;
			try
			{
				counter.IncrementBy(incrementVal);
			}
			catch 
			{counter = null;}
		}
		
		protected DbResults ExecuteNonQuery(string spName, params object[] parameterValues)
		{
			return ExecuteNonQuery(string.Empty,spName,parameterValues);
		}

		protected DbResults ExecuteNonQuery(string dbName, string spName, params object[] parameterValues)
		{
			// Argument checks run before the try block, so their DBExceptions reach the caller
			// without wrapping.
			if(spName == null || spName.Length == 0)
			{					
				throw new DBException("Stored Proc name cannot be null", ExceptionClass.InvalidArgs);
			}		
			// A null or blank database name falls back to the catalog in the connection string, so
			// with no Initial Catalog entry this throws InvalidArgs.
			if (dbName == null || dbName.Trim() == string.Empty)
			{					
				dbName = _GetDatabaseName();
			}

			SqlConnection cnt = null;
			try	
			{				
				_ModifyCounter(RateCountNonQueryCalls, true);
				TransContext transContext = _GetMainTransContext();
				
				//If not a part of a transaction
				if (transContext == null)
				{
					// Outside a transaction each call opens its own connection and closes it
					// before returning.
					cnt = new SqlConnection(_connectionString);
					cnt.Open();
					_ModifyCounter(TotalOpenCons, true);

					// Timing starts after the connection is open, so the measured ticks cover the
					// database switch and the procedure call but not the connect.
					DateTime start=DateTime.Now;
					cnt.ChangeDatabase(dbName);
					DbResults results = SqlHelper.ExecuteNonQuery(cnt, null, spName, parameterValues);					
					_ModifyCounter(AvgDurationNonQueryCall, DateTime.Now.Ticks - start.Ticks);
					_ModifyCounter(AvgDurationBaseNonQueryCall, true);

					cnt.Close();
					_ModifyCounter(TotalOpenCons, false);
					cnt = null;
					
					// For non-query calls the row-count counter is fed from the result's
					// ReturnValue.
					_ModifyCounter(RateRowCountNonQueryCalls, results.ReturnValue);
					return results;
				}
				else
				{
					DateTime start=DateTime.Now;
					// Inside a transaction the thread's shared connection is switched to dbName
					// and the call runs in its SqlTransaction; the connection stays open for later
					// calls and the final Commit or Rollback.
					transContext.SqlConnection.ChangeDatabase(dbName);
					DbResults results = SqlHelper.ExecuteNonQuery(transContext.SqlConnection, transContext.SqlTransaction, spName, parameterValues);
					_ModifyCounter(AvgDurationNonQueryCall, DateTime.Now.Ticks - start.Ticks);
					_ModifyCounter(AvgDurationBaseNonQueryCall, true);
					
					_ModifyCounter(RateRowCountNonQueryCalls, results.ReturnValue);
					return results;
				}
			}
			catch (DBException)
			{
				throw;
			}
			catch (Exception ex)
			{		
				// cnt is set only on the path outside a transaction and cleared after its normal
				// close, so a failure inside a transaction leaves the shared connection open for
				// the caller to commit or roll back.
				if (cnt != null)
				{
					cnt.Close();
					_ModifyCounter(TotalOpenCons, false);
				}
				throw new DBException("DBUtil.ExecuteNonQuery(): " + ex.Message, ExceptionClass.Internal, ex);
			}
		}

		protected DbResults ExecuteQuery(string spName, params object[] parameterValues)
		{
			return ExecuteQuery(string.Empty, spName, parameterValues);
		}

		/// <summary>
		/// Same flow as ExecuteNonQuery, but runs the procedure through SqlHelper.ExecuteReader and
		/// feeds the row-count counter from the returned table.
		/// </summary>
		protected DbResults ExecuteQuery(string dbName, string spName, params object[] parameterValues)
		{
			if(spName == null || spName.Length == 0)
			{					
				throw new DBException("Stored Proc name cannot be null", ExceptionClass.InvalidArgs);
			}
			if(dbName == null || dbName.Trim() == string.Empty)
			{					
				dbName = _GetDatabaseName();
			}			

			SqlConnection cnt = null;
			try	
			{
				_ModifyCounter(RateCountQueryCalls, true);
				TransContext transContext = _GetMainTransContext();
				
				//If not a part of a transaction
				if (transContext == null)
				{					
					cnt = new SqlConnection(_connectionString);
					cnt.Open();
					_ModifyCounter(TotalOpenCons, true);

					DateTime start=DateTime.Now;
					cnt.ChangeDatabase(dbName);
					DbResults results = SqlHelper.ExecuteReader(cnt, null, spName, parameterValues);
					_ModifyCounter(AvgDurationQueryCall, DateTime.Now.Ticks - start.Ticks);
					_ModifyCounter(AvgDurationBaseQueryCall, true);

					cnt.Close();
					_ModifyCounter(TotalOpenCons, false);
					cnt = null;

					// A result with no table counts as 0 rows.
					_ModifyCounter(RateRowCountQueryCalls, results.Table == null?0:results.Table.Rows.Count);
					return results;
				}
				else
				{
					DateTime start=DateTime.Now;
					transContext.SqlConnection.ChangeDatabase(dbName);
					DbResults results = SqlHelper.ExecuteReader(transContext.SqlConnection, transContext.SqlTransaction, spName, parameterValues);
					_ModifyCounter(AvgDurationQueryCall, DateTime.Now.Ticks - start.Ticks);
					_ModifyCounter(AvgDurationBaseQueryCall, true);

					_ModifyCounter(RateRowCountQueryCalls, results.Table == null?0:results.Table.Rows.Count);
					return results;
				}
			}
			catch (DBException)
			{
				throw;
			}			
			catch (Exception ex)
			{		
				// Closes this call's own connection on failure; a connection belonging to the
				// thread's transaction is left to Commit or Rollback.
				if (cnt != null)
				{
					cnt.Close();
					_ModifyCounter(TotalOpenCons, false);
				}
				throw new DBException("DBUtil.ExecuteQuery(): " + ex.Message, ExceptionClass.Internal, ex);
			}			
		}

		#endregion
	}
}
