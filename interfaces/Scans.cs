/*
 * Declares direct scans: a caller creates a repeating or a custom scan, fills its named Values and
 * running number, and passes it to SetRepetitionScan or SetCustomScan, each with its own cancel
 * call.
 */
using System;
using System.Collections.Generic;

namespace Brimerel.Interfaces.InstrumentAccess_V1.Control.Scans
{
	/// <summary>Direct scans, under a lock on the instrument that Dispose releases.</summary>
	public interface IScans : IDisposable
	{
		IParameterDescription[] PossibleParameters { get; }
		event EventHandler PossibleParametersChanged;
		event EventHandler CanAcceptNextCustomScan;
		bool SetRepetitionScan(IRepeatingScan scan);
		bool CancelRepetition();
		bool SetCustomScan(ICustomScan scan);
		bool CancelCustomScan();
		IRepeatingScan CreateRepeatingScan();
		ICustomScan CreateCustomScan();
	}

	public interface IScanDefinition
	{
		IDictionary<string, string> Values { get; }
		long RunningNumber { get; set; }
	}

	public interface IRepeatingScan : IScanDefinition { }

	public interface ICustomScan : IScanDefinition
	{
		double SingleProcessingDelay { get; set; }
	}
}
