/*
 * Carries the new snapshot to StateChanged handlers; the internal constructor sets it once.
 */
using Brimerel.Interfaces.InstrumentAccess_V1.Control.Acquisition;

namespace Brimerel.Prometheus.Access.Control.Acquisition
{
    internal class StateChangedEventArgsImpl : StateChangedEventArgs
    {
        internal StateChangedEventArgsImpl( IState state )
        {
            this.State = state;
        }
    }
}
