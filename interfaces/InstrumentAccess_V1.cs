using System;

namespace Brimerel.Interfaces.InstrumentAccess_V1
{
	/// <summary>Carries the messages of an acquisition's error log.</summary>
	public abstract class ErrorsArrivedEventArgs : EventArgs
	{
		/// <summary>The scan's start time, or -1 when it is unknown.</summary>
		public double Time { get; protected set; }

		/// <summary>The messages of the log, one a line.</summary>
		public string[] Messages { get; protected set; }
	}
}
