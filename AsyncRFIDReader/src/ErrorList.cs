/*
 * Builds one ReaderError per index, up to errorCount, from four parallel arrays of times, codes
 * and data values.
 */
using System;

namespace AsyncRFIDReader
{
	public class ErrorList
	{
		public const int MaxErrorCount = 32;
		public UInt32 errorCount { get; private set; }
		public ReaderError[] errors;

		public ErrorList(UInt32 errorCount, UInt32[] when, UInt16[] code, Int16[] data1, Int16[] data2)
		{
			this.errorCount = errorCount;
			this.errors = new ReaderError [errorCount];
			// Each input array must hold at least errorCount items, or indexing throws.
			for (int i = 0; i < errorCount; i++) {
				this.errors [i] = new ReaderError (when [i], code [i], data1 [i], data2 [i]);
			}
		}
	}
}
