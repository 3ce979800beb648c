using System.Threading;
using Brimerel.Prometheus.Access;
using Brimerel.Prometheus.Manager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimerel.Prometheus.Access.Tests
{
	/// <summary>Hosts a fresh instrument on the stand-in service and opens it through the start class.</summary>
	internal static class Hosting
	{
		private static int s_nextId = 100;

		internal static HostedInstrument Host(out InstrumentAccess access)
		{
			var instrument = InstrumentService.Host(Interlocked.Increment(ref s_nextId));
			access = new InstrumentAccess(instrument.Id);
			return instrument;
		}
	}
}
