// Stand-in for Windows performance counters (System.Diagnostics.PerformanceCounter), which throw
// PlatformNotSupportedException off Windows: only the members DbUtil calls; the value is kept in memory.
using System.Threading;

namespace System.Diagnostics
{
	public class PerformanceCounter
	{
		private long _RawValue;

		public string CategoryName { get; set; }
		public string CounterName { get; set; }
		public string MachineName { get; set; }
		public bool ReadOnly { get; set; }

		public long RawValue
		{
			get { return Interlocked.Read(ref _RawValue); }
			set { Interlocked.Exchange(ref _RawValue, value); }
		}

		public long Increment() { return Interlocked.Increment(ref _RawValue); }
		public long Decrement() { return Interlocked.Decrement(ref _RawValue); }
		public long IncrementBy(long value) { return Interlocked.Add(ref _RawValue, value); }
	}
}
