/*
 * Blocks the caller until the generator's current state satisfies a predicate or a deadline
 * passes, and returns that state or null. It checks once, then subscribes to ContentMayHaveChanged
 * and re-checks after each signal, always unsubscribing and closing the event on exit.
 */
using System;
using System.Threading;

using IWorkflow = Brimerel.Interfaces.InstrumentAccess_V1.Control.Acquisition;

namespace Brimerel.Prometheus.Access.Control.Acquisition
{
    internal class WaitForObserver
    {
        StateGenerator _stateGenerator = null;
        AutoResetEvent _event = null;
        internal WaitForObserver( StateGenerator stateGenerator )
        {
            _stateGenerator = stateGenerator;
        }

        private void StateChanged( object sender, EventArgs e )
        {
            // Copied to a local because the finally block may null and close _event at the same
            // time; the empty catch absorbs a Set on a closed handle.
            AutoResetEvent lockable = _event;
            if( lockable != null )
            {
                try
                {
                    lockable.Set();
                }
                catch
                { }
            }
        }

        internal State WaitFor( TimeSpan span, Predicate<IWorkflow.IState> matches )
        {
            State current = _stateGenerator.CurrentState;

            if( matches(current) )
                return current;
            
            // The deadline is fixed once, so each signal shortens the remaining wait rather than
            // restarting it; for example, a 5 s span with a change after 2 s leaves 3 s.
            DateTime endOfTime = new DateTime(Command.GetNow()).Add(span);
            try
            {
                _event = new AutoResetEvent( false );
                _stateGenerator.ContentMayHaveChanged += new EventHandler(StateChanged);
                do
                {
                    // Checking after subscribing catches a change made before the subscription; a
                    // Set between this check and WaitOne stays stored in the auto-reset event.
                    current = _stateGenerator.CurrentState;

                    if( matches(current) )
                        return current;

                    // A negative remainder ends the loop before WaitOne, which rejects negative
                    // timeouts other than infinite.
                    span = endOfTime - new DateTime(Command.GetNow());
                }
                while( span.Ticks >= 0 && _event.WaitOne( span, true ) );

                return null;
            }
            finally
            {
                _stateGenerator.ContentMayHaveChanged -= new EventHandler( StateChanged );
                AutoResetEvent lockable = _event;
                _event = null;
                lockable.Close();
            }
        }
    }
}
