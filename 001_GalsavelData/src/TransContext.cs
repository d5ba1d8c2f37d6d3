using System;
using System.Data.SqlClient;

namespace Galsavel.Data
{
	/// --------------------------------------------------------------------------------
	/// <summary>Context of a DB-Connection that will be helt during a Transaction.</summary>
	/// --------------------------------------------------------------------------------
	internal class TransContext
	{
		/// <summary>MainTransactionKey (i.e. The Transaction Context ID).</summary>
		private  string				_MainTransactionKey	= string.Empty;

		/// <summary>Transaction Nesting - Counter.</summary>
		private int					_CurrentNestingLevel= 0;
		
		/// <summary>Reference Time.</summary>
		private DateTime            _RefTransactionStartTime = DateTime.Now;

		/// <summary>Utilitiy SQl Connection.</summary>
		public  SqlConnection		SqlConnection		= null;
		
		/// <summary>Utilitiy SQl Transaction.</summary>
		public  SqlTransaction		SqlTransaction		= null;

		/// <summary>CONS.</summary>
		public TransContext(string mainTransactionKey)
		{
			// Only a caller presenting this same key counts as the outermost transaction.
			_MainTransactionKey	= mainTransactionKey;
		}
		
		/// <summary>DECONS.</summary>
		~TransContext()
		{
			Destroy();
		}

		/// <summary>Releases all SQl Resources for this TransContext.</summary>
		public void Destroy()
		{
			// Record the transaction's duration.
			DbUtil._ModifyCounter(DbUtil.AvgDurationTrans, DateTime.Now.Ticks - _RefTransactionStartTime.Ticks);
			// The duration sample and its base are counted together on every call. The duration is
			// in ticks of 100 ns, so 2 seconds is 20,000,000.
			DbUtil._ModifyCounter(DbUtil.AvgDurationBaseTrans, true);

			// Close Sql.
			if (SqlConnection != null)
			{
				SqlConnection.Close();
				// The open-connection count drops only when a connection was actually held.
				DbUtil._ModifyCounter(DbUtil.TotalOpenCons, false);
			}

			// Force Reset.
			SqlConnection  = null;
			// With both set to null, a later call neither closes the connection again nor lowers
			// TotalOpenCons twice.
			SqlTransaction = null;
			// Once released, the finalizer does not record the duration a second time.
			GC.SuppressFinalize(this);

		}//

		/// <summary>Property MAINTRANSACTIONKEY - Returns the Transaction Context ID.</summary>
		public string MainTransactionKey
		{
			get { return _MainTransactionKey; }
		}

		/// <summary>Property NESTINGLEVEL - Returns the current Transaction's Nesting level.</summary>
		public int NestingLevel
		{
			get { return _CurrentNestingLevel; }
			// Callers own this value; the class never changes it itself.
			set {  _CurrentNestingLevel = value; }
		}
		
		/// <summary>IsOutermostTransaction..</summary>
		public bool IsOutermostTransaction(string transactionKey)
		{
			// This is an exact, case-sensitive string match.
			if (transactionKey != _MainTransactionKey)
				return false;

			return true;
		}

	}// TransContext.
}
