/*
 * Defines the error categories and the exception type DbUtil throws, taking the source and a
 * severity entry from a wrapped SqlException when there is one.
 */
using System;
using System.Collections.Specialized;

namespace Galsavel.Data
{
	public enum ExceptionClass {Internal, InvalidArgs, InvalidOperation, Critical};	
	public enum SeverityLevel {Information, ApplicationError, DatabaseError, SystemCritical};

	/// <summary>
	/// The 'DBException' wraps the exceptions that might be encountered in using the database.
	/// </summary>	
	public class DBException : ApplicationException
	{
		private ExceptionClass _Class;
		private string _Message;
		private string _Source;

		/// <summary>
		/// Ignores its argument and returns ApplicationError, so SQL errors of every class get that
		/// severity.
		/// </summary>
		private SeverityLevel _Severity(int severity)
		{
			return SeverityLevel.ApplicationError;
		}

		public ExceptionClass Class {get{return _Class;}}
		/// <summary>
		/// Message and Source hide the base members with new, so these fields are returned only
		/// through a DBException reference.
		/// </summary>
		public new string Message {get {return _Message;}}
		public new string Source {get{return _Source;}}

		private NameValueCollection  _ContextInfo = new System.Collections.Specialized.NameValueCollection();
		
		#region Constructors
		public DBException(string message, ExceptionClass errorClass) : base(message)
		{
			_Class = errorClass;
			_Message = message;
			// _Source is still null at this point, so it takes base.Source.
			_Source = (_Source == null || _Source == "")?base.Source:_Source;			
		}

		public DBException(string message, ExceptionClass errorClass, Exception inner) : base(message, inner)
		{
			_Message = message;
			string type = inner.GetType().Name;
			if (type != null && type == "SqlException") 
			{
				System.Data.SqlClient.SqlException se = (System.Data.SqlClient.SqlException)inner;
				_Class = errorClass;
				_Source = se.Server+"."+se.Procedure+"."+se.LineNumber;
				_ContextInfo["Severity"] = _Severity(se.Class).ToString();
			}
			else
			{
				_Class = errorClass;
				_Source = inner.Source;
				_ContextInfo["Severity"] = SeverityLevel.ApplicationError.ToString();
			}
		}
		#endregion

	}
}
