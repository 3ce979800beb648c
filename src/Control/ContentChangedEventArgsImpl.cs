/*
 * Wraps a changed IContent in the event argument type that content-change notifications carry.
 */
using Brimerel.Interfaces.InstrumentAccess_V1.Control;

namespace Brimerel.Prometheus.Access.Control
{
	internal class ContentChangedEventArgsImpl : ContentChangedEventArgs
	{
		internal ContentChangedEventArgsImpl(IContent content)
		{
			Content = content;
		}
	}
}
