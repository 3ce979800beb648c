/*
 * Implements acquisition control for one instrument. It switches the system between on, off and
 * standby, starts, pauses, resumes and cancels acquisitions, and waits for state changes. A
 * StateGenerator built from the instrument's InfoBag supplies the live state. This class keeps its
 * latest snapshot in _state and republishes it through StateChanged only when the generator
 * reports a real difference. Every command that changes the instrument first runs the same API
 * privilege check on the calling assembly, then tests the cached SystemMode, and only then
 * delegates to the generator. Acquisition requests become a parameter string through the builder
 * that matches the request's interface.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.AccessControl;

using Brimerel.Prometheus.Access.Control.Acquisition.Workflow;
using Brimerel.Prometheus.Access.Control.InstrumentValues;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Privileges;

using IAxAcquisition = Brimerel.Interfaces.ExactiveAccess_V1.Control.Acquisition;
using IXWorkflow = Brimerel.Interfaces.ExactiveAccess_V1.Control.Acquisition.Workflow;
using IWorkflow = Brimerel.Interfaces.InstrumentAccess_V1.Control.Acquisition;

namespace Brimerel.Prometheus.Access.Control.Acquisition
{
    internal class AcquisitionImpl
        : IWorkflow.IAcquisition
        , IAxAcquisition.IExactiveAcquisition
    {
        /// <summary>
        /// Supplies the InfoBag, the privilege Validator and Role, and is handed to every mode and
        /// trigger this class creates.
        /// </summary>
        private InstrumentValuesImpl _instrumentValues = null;
        private StateGenerator _stateGenerator = null;
        /// <summary>
        /// Last snapshot published to clients; after construction only the State setter replaces
        /// it, so StateChanged fires once per distinct snapshot.
        /// </summary>
        private State _state = null;
        internal AcquisitionImpl( InstrumentValuesImpl instrumentValues )
        {
            this._instrumentValues = instrumentValues;

            _stateGenerator = new StateGenerator( instrumentValues.InfoBag );
            // Subscribing before the first read means a change raised right after construction
            // still reaches State_Changed.
            _stateGenerator.ContentMayHaveChanged += new EventHandler(State_Changed);
            // Seeds the cache directly and bypasses the setter, so no StateChanged is raised for
            // the initial state.
            _state = _stateGenerator.CurrentState;
        }

        #region IAcquisition Members
        public State State
        {
            get { return _state; }
            internal set
            {
                // Worked case: the cached mode is On and the new snapshot differs only in
                // Description, so Equals returns false, changed is true and subscribers get the
                // new snapshot; an identical snapshot raises nothing. A null value counts as a
                // change only when the cache is not already null.
                bool changed;
                if( value == null )
                    changed = _state != null;
                else
                    changed = !value.Equals( this.State );

                if( changed )
                {
                    _state = value;
                    // The event is raised on the thread that set the state, after _state is
                    // updated, so handlers that read State see the new value.
                    if( this.StateChanged != null )
                        StateChanged( this, new StateChangedEventArgsImpl( value ) );
                }
            }
        }
        IWorkflow.IState IWorkflow.IAcquisition.State
        {
            get { return _state; }
        }
        void State_Changed( object sender, EventArgs e )
        {
            // Re-reads the generator instead of using the event arguments; the setter discards
            // snapshots equal to the cached one.
            this.State = _stateGenerator.CurrentState;
        }
        public event EventHandler<IWorkflow.StateChangedEventArgs> StateChanged;
        #endregion


        #region IAcquisitionControl Members
        public bool CanPause
        {
            // Calls the same generator method as Pause, but with false instead of true.
            get { return _stateGenerator.PauseOperation( false ); }
        }
        public bool CanResume
        {
            get { return _stateGenerator.ResumeOperation( false ); }
        }
        public IWorkflow.ChangeResult SetMode( IWorkflow.Modes.IMode newMode )
        {
            // Throws only when all three checks fail: the calling assembly does not verify, the
            // roles it was granted lack API, and the instance's Role has no API right; any one of
            // them lets the call continue. The same check opens Pause, Resume, StartAcquisition
            // and CancelAcquisition.
            Role.Set granted;
            if( !_instrumentValues.Validator.Verify( System.Reflection.Assembly.GetCallingAssembly(), out granted )
                && ( granted & Role.Set.Api ) == 0
                && !_instrumentValues.Role.HasApi )
                throw new PrivilegeNotHeldException( Role.GetUiNameOf( Role.Set.Api, CultureInfo.CurrentUICulture ) );

            // One snapshot drives every decision below, even if the generator changes state during
            // the call.
            State current = State;


            switch( current.SystemMode )
            {
                case IWorkflow.SystemMode.Starting:
                    {
                        // While the system is starting, every request, including an unsupported
                        // mode, is answered Pending without being examined.
                        return IWorkflow.ChangeResult.Pending;
                    }
                case IWorkflow.SystemMode.On:
                case IWorkflow.SystemMode.Standby:
                case IWorkflow.SystemMode.Off:
                    {
                        break;
                    }
                case IWorkflow.SystemMode.DirectControl:
                case IWorkflow.SystemMode.Acquiring:
                case IWorkflow.SystemMode.Paused:
                    {
                        // From direct control, acquiring or paused, only the forced modes may
                        // proceed. For example, Acquiring with a plain StandbyMode gives
                        // ModeConflict, while ForcedStandbyMode continues and cancels the
                        // acquisition first.
                        if( newMode is IWorkflow.Modes.IForcedStandbyMode || newMode is IWorkflow.Modes.IForcedOffMode )
                            break;
                        return IWorkflow.ChangeResult.ModeConflict;
                    }
                default:
                    {
                        // Other modes are compared by numeric value: 100 through 103 and 200
                        // through 203 accept forced modes, and anything else returns
                        // IncompatibleMode.
                        int code = (int)current.SystemMode;
                        if( ( ( code >= 100 && code <= 103 ) || ( code >= 200 && code <= 203 ) )
                            && ( newMode is IWorkflow.Modes.IForcedStandbyMode || newMode is IWorkflow.Modes.IForcedOffMode ) )
                            break;

                        return IWorkflow.ChangeResult.IncompatibleMode;
                    }
            }

            if( newMode is IWorkflow.Modes.IForcedStandbyMode || newMode is IWorkflow.Modes.IForcedOffMode )
            {
                // The cancel result is not used: from On, Standby, Off or DirectControl it returns
                // IncompatibleMode and the mode change still goes ahead.
                CancelAcquisition();
            }

            if( newMode is IWorkflow.Modes.IOnMode )
            {
                // Already On answers OK without asking the generator; otherwise the generator's
                // result is returned as is.
                if( current.SystemMode == IWorkflow.SystemMode.On )
                    return IWorkflow.ChangeResult.OK;

                return _stateGenerator.SetState( IWorkflow.SystemMode.On );
            }
            else if( newMode is IWorkflow.Modes.IOffMode || newMode is IWorkflow.Modes.IForcedOffMode )
            {
                // Off and ForcedOff both end here, in the same pattern as On: no request when
                // already Off, otherwise the generator's result.
                if( current.SystemMode == IWorkflow.SystemMode.Off )
                    return IWorkflow.ChangeResult.OK;

                return _stateGenerator.SetState( IWorkflow.SystemMode.Off );
            }
            else if( newMode is IWorkflow.Modes.IStandbyMode || newMode is IWorkflow.Modes.IForcedStandbyMode )
            {
                // Same pattern as On: no request when already in Standby, otherwise the
                // generator's result.
                if( current.SystemMode == IWorkflow.SystemMode.Standby )
                    return IWorkflow.ChangeResult.OK;

                return _stateGenerator.SetState( IWorkflow.SystemMode.Standby );
            }
            else
            {
                // Reached by any mode object that implements none of the five mode interfaces.
                return IWorkflow.ChangeResult.UnsupportedMode;
            }
        }

        /// <remarks>  
        /// This command is prohibited in method operation mode.
        /// </remarks>
        public bool Pause()
        {
            Role.Set granted;
            if( !_instrumentValues.Validator.Verify( System.Reflection.Assembly.GetCallingAssembly(), out granted )
                && ( granted & Role.Set.Api ) == 0
                && !_instrumentValues.Role.HasApi )
                throw new PrivilegeNotHeldException( Role.GetUiNameOf( Role.Set.Api, CultureInfo.CurrentUICulture ) );

            // No mode check is done here; the generator's boolean result is returned directly.
            return _stateGenerator.PauseOperation( true );
        }

        public bool Resume()
        {
            Role.Set granted;
            if( !_instrumentValues.Validator.Verify( System.Reflection.Assembly.GetCallingAssembly(), out granted )
                && ( granted & Role.Set.Api ) == 0
                && !_instrumentValues.Role.HasApi )
                throw new PrivilegeNotHeldException( Role.GetUiNameOf( Role.Set.Api, CultureInfo.CurrentUICulture ) );

            return _stateGenerator.ResumeOperation( true );
        }

        public IWorkflow.Modes.IOnMode CreateOnMode()
        {
            // Each factory only wraps the shared instrument values; creating a mode changes
            // nothing until it is passed to SetMode.
            return new Modes.OnMode( _instrumentValues );
        }
        public IWorkflow.Modes.IOffMode CreateOffMode()
        {
            return new Modes.OffMode( _instrumentValues );
        }
        public IWorkflow.Modes.IStandbyMode CreateStandbyMode()
        {
            return new Modes.StandbyMode( _instrumentValues );
        }
        public IWorkflow.Modes.IForcedOffMode CreateForcedOffMode()
        {
            return new Modes.ForcedOffMode( _instrumentValues );
        }
        public IWorkflow.Modes.IForcedStandbyMode CreateForcedStandbyMode()
        {
            return new Modes.ForcedStandbyMode( _instrumentValues );
        }

        /// <returns><c>true</c> if a state with one of <paramref name="modes"/> was reached within <paramref name="duration"/>, <c>false</c> if not</returns>
        public bool WaitFor( TimeSpan duration, params IWorkflow.SystemMode[] modes )
        {
            // A new observer per call keeps concurrent waits from sharing one event handle.
            WaitForObserver o = new WaitForObserver( _stateGenerator );
            // Returns at once when the current state already matches; with an empty modes array
            // nothing matches and the call returns false once the duration runs out.
            return o.WaitFor( duration, n => modes.Contains( n.SystemMode ) ) != null;
        }
        public bool WaitFor( TimeSpan duration, params IWorkflow.InstrumentState[] states )
        {
            WaitForObserver o = new WaitForObserver( _stateGenerator );
            return o.WaitFor( duration, n => states.Contains( n.SystemState ) ) != null;
        }
        public bool WaitForOtherThan( TimeSpan duration, params IWorkflow.SystemMode[] modes )
        {
            WaitForObserver o = new WaitForObserver( _stateGenerator );
            // The inverse test: an empty modes array matches any state, so the call returns true
            // immediately.
            return o.WaitFor( duration, n => !modes.Contains( n.SystemMode ) ) != null;
        }
        public bool WaitForOtherThan( TimeSpan duration, params IWorkflow.InstrumentState[] states )
        {
            WaitForObserver o = new WaitForObserver( _stateGenerator );
            return o.WaitFor( duration, n => !states.Contains( n.SystemState ) ) != null;
        }

        /// <summary>
        /// Start an acquisition.
        /// </summary>
        /// <param name="acquisition">Acquisition definition</param>
        /// <remarks>  
        /// This command is prohibited in method operation mode.
        /// </remarks>
        public IWorkflow.ChangeResult StartAcquisition( IXWorkflow.IAcquisitionWorkflow acquisition )
        {
            Role.Set granted;
            if( !_instrumentValues.Validator.Verify( System.Reflection.Assembly.GetCallingAssembly(), out granted )
                && ( granted & Role.Set.Api ) == 0
                && !_instrumentValues.Role.HasApi )
                throw new PrivilegeNotHeldException( Role.GetUiNameOf( Role.Set.Api, CultureInfo.CurrentUICulture ) );
            // Acquisitions start only from On; Standby, Off, Paused or a running acquisition all
            // give IncompatibleMode before the request is examined.
            if( this.State.SystemMode != IWorkflow.SystemMode.On )
                return IWorkflow.ChangeResult.IncompatibleMode;

            string args;
            IWorkflow.ChangeResult rc;

            // The checks run in this order, so an object implementing more than one limit
            // interface is built as its first match: count before time before method run.
            if( acquisition is IXWorkflow.IAcquisitionLimitedByCount )
            {
                args = AcquisitionLimitedByCount.BuildParameters( (IXWorkflow.IAcquisitionLimitedByCount)acquisition, out rc );
            }
            else if( acquisition is IXWorkflow.IAcquisitionLimitedByTime )
            {
                args = AcquisitionLimitedByTime.BuildParameters( (IXWorkflow.IAcquisitionLimitedByTime)acquisition, out rc );
            }
            else if( acquisition is IXWorkflow.IAcquisitionMethodRun )
            {
                // SetBag is a static call, so this instrument's InfoBag is passed again right
                // before each build.
                AcquisitionMethodRun.SetBag( _instrumentValues.InfoBag );
                args = AcquisitionMethodRun.BuildParameters( (IXWorkflow.IAcquisitionMethodRun)acquisition, out rc );
            }
            else
            {
                // Any other workflow, including the one from CreatePermanentAcquisition, goes to
                // the general builder.
                args = AcquisitionWorkflow.BuildParameters( acquisition, out rc );
            }

            // A builder error is returned unchanged and nothing is sent to the generator.
            if( rc != IWorkflow.ChangeResult.OK )
                return rc;
            return _stateGenerator.StartAcquisition( args );
        }
        public IWorkflow.ChangeResult CancelAcquisition()
        {
            Role.Set granted;
            if( !_instrumentValues.Validator.Verify( System.Reflection.Assembly.GetCallingAssembly(), out granted )
                && ( granted & Role.Set.Api ) == 0
                && !_instrumentValues.Role.HasApi )
                throw new PrivilegeNotHeldException( Role.GetUiNameOf( Role.Set.Api, CultureInfo.CurrentUICulture ) );

            // Only a running or paused acquisition can be cancelled; every other mode returns
            // IncompatibleMode.
            switch( this.State.SystemMode )
            {
                case IWorkflow.SystemMode.Acquiring:
                case IWorkflow.SystemMode.Paused:
                    {
                        return _stateGenerator.CancelAcquisition();
                    }
            }

            return IWorkflow.ChangeResult.IncompatibleMode;
        }

        /// <summary>
        /// Create object to be used for acquisition of raw data until acquisition is cancelled
        /// </summary>
        /// <returns>Object to be used for acquisition of raw data until acquisition is cancelled</returns>
        public IXWorkflow.IAcquisitionWorkflow CreatePermanentAcquisition()
        {
            return new AcquisitionWorkflow();
        }

        /// <summary>
        /// Create object to be used for acquisition of raw data with limited by scan
        /// </summary>
        /// <param name="count">acquisition count in scans</param>
        /// <returns>Object to be used for acquisition of raw data with limited by scan</returns>
        public IXWorkflow.IAcquisitionLimitedByCount CreateAcquisitionLimitedByCount( int count )
        {
            return new AcquisitionLimitedByCount( count );
        }

        /// <summary>
        /// Create object to be used for acquisition of raw data with limited by duration
        /// </summary>
        /// <param name="duration">acquisition duration</param>
        /// <returns>cObject to be used for acquisition of raw data with limited by duration</returns>
        public IXWorkflow.IAcquisitionLimitedByTime CreateAcquisitionLimitedByDuration( TimeSpan duration )
        {
            return new AcquisitionLimitedByTime( duration );
        }

        /// <summary>
        /// Create object to be used for acquisition of raw data for initial setup
        /// </summary>
        /// <param name="methodFileName">method file name</param>
        /// <returns>Object to be used for acquisition of raw data for initial setup</returns>
        public IXWorkflow.IAcquisitionMethodRun CreateMethodAcquisition( string methodFileName )
        {
            // Passes the InfoBag to the static SetBag before construction, as StartAcquisition
            // does before building.
            AcquisitionMethodRun.SetBag( _instrumentValues.InfoBag );
            // Passes null for the duration; the overload below passes the given TimeSpan instead.
            return new AcquisitionMethodRun( methodFileName, null );
        }

        /// <summary>
        /// Create object to be used for acquisition of raw data for initial setup
        /// </summary>
        /// <param name="methodFileName">method file name</param>
        /// <param name="duration">first segments duration</param>
        /// <returns>Object to be used for acquisition of raw data for initial setup</returns>
        public IXWorkflow.IAcquisitionMethodRun CreateMethodAcquisition( string methodFileName, TimeSpan duration )
        {
            AcquisitionMethodRun.SetBag( _instrumentValues.InfoBag );
            return new AcquisitionMethodRun( methodFileName, duration );
        }
        #endregion

        #region IExactiveAcquisition Members
        public string[] TriggerNames
        {
            get { return TriggerNamesContent; }
        }
        private static readonly string[] TriggerNamesContent = new string[] { WaitForContactClosureTrigger.TriggerName };

        public IXWorkflow.ITrigger CreateTrigger( string triggerName )
        {
            // Matching is exact and case-sensitive, since string == compares ordinally.
            if( triggerName == WaitForContactClosureTrigger.TriggerName )
            {
                return new WaitForContactClosureTrigger(_instrumentValues);
            }

            // Any other name, including null, throws; the message lists every valid name from
            // TriggerNames.
            throw new ArgumentOutOfRangeException("triggerName", "Must be one of "+string.Join(", ", TriggerNames));
        }

        #endregion
    }
}
