/*
 * Carries the messages of a scan's error log together with the scan's start time. Each non-empty
 * line of the log is one message; a log without any is not valid and raises no event.
 */
using System;
using Brimerel.Interfaces.InstrumentAccess_V1;

namespace Brimerel.Prometheus.Access.MsScanContainer {
	/// <summary>The errors reported with one scan.</summary>
	internal class ErrorsArrivedEventArgsImpl : ErrorsArrivedEventArgs {
		/// <summary>Initializes a new instance of the <see cref="ErrorsArrivedEventArgsImpl"/> class.</summary>
		/// <param name="time">The scan's start time, or -1 when it is unknown.</param>
		/// <param name="errorLog">The error log, one message a line.</param>
		internal ErrorsArrivedEventArgsImpl(double time, string errorLog) {
			this.Time = time;
			this.Messages = Array.FindAll(errorLog.Split('\r', '\n'), line => line.Trim().Length > 0);
		}
		/// <summary>Gets a value indicating whether the log holds any message.</summary>
		internal bool Valid { get { return this.Messages.Length > 0; } }
	}
}
