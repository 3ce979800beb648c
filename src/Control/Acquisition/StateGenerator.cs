/*
 * Tracks three server nodes (acquisition, virtual instrument, procedures) through the info bag and
 * parses each node's raw string into cached fields. It turns those fields into a State snapshot on
 * demand. The constructor subscribes to each node's DataChanged event and then parses the current
 * data once, so the fields are valid before any event arrives. Each change handler reparses its
 * node and then clears the cached State, so the next CurrentState read rebuilds it. Commands go to
 * the acquisition node's context menu and are gated by the parsed acquisition mode and procedure
 * mode.
 */
using System;
using System.Globalization;
using Brimerel.Xcalibur.VI_1_0;

using Brimerel.Interfaces.InstrumentAccess_V1.Control.Acquisition;

using Brimerel.Prometheus.Manager.Client;
using Brimerel.Prometheus.Data;


namespace Brimerel.Prometheus.Access.Control.Acquisition
{
	/// <summary>
	/// Root of the Exactive Instrument Access object graph.
	/// </summary>
	internal class StateGenerator
	{
		/// <summary>
		/// Create a new instance.
		/// </summary>
		/// <param name="infobag">Information about the server-side object's existence for the connection it is representing.
		/// </param>
		internal StateGenerator(InfoBag infobag)
		{
			m_infobag = infobag;

			// The node handles are kept in fields; m_acquisition is also the target of every
			// command sent by this class.
			m_acquisition = infobag.Track(WellKnownNode.Acquisition);
			m_virtualInstrument = infobag.Track(WellKnownNode.VirtualInstrument);
            m_procedures = infobag.Track(WellKnownNode.Procedures);
			
			// Subscribing before the initial parse means no change is lost in between; a duplicate
			// parse is harmless because each processor returns early when the raw string is
			// unchanged.
			m_acquisition.DataChanged += Acquisition_DataChanged;
			m_virtualInstrument.DataChanged += VirtualInstrument_DataChanged;
            m_procedures.DataChanged += Procedures_DataChanged;

			// The raw fields start as "", so a null or empty node value here returns early and
			// leaves the defaults: null modes and percentages, and m_viState Disconnected.
			ProcessAcquisitionNodeData(m_acquisition.Data);
			ProcessVirtualInstrumentNodeData(m_virtualInstrument.Data);
            ProcessProceduresNodeData(m_procedures.Data);

			// Both events share one handler that only invalidates the cache, because the
			// connection flags are read live in CurrentState.
			infobag.ConnectionChanged += InfoBag_StatusChanged;
			infobag.TitleChanged += InfoBag_StatusChanged;
		}
        #region Events / Event Methods

        internal event EventHandler ContentMayHaveChanged;
		private void FireContentMayHaveChanged()
		{
			// The cache is cleared before subscribers are notified, so a subscriber that reads
			// CurrentState inside its handler gets a freshly built state.
			m_lastPublishedState = null;

			if (ContentMayHaveChanged != null)
			{
				ContentMayHaveChanged(this, EventArgs.Empty);
			}
		}
		#endregion // Events / Event Methods

		#region Properties (public)

		/// <summary>
		/// Gets the current instrument state and its description
		/// </summary>
		internal State CurrentState
		{
			get
			{
				// A cached snapshot is reused until FireContentMayHaveChanged clears it; every
				// branch below stores its result before returning.
				var result = m_lastPublishedState;
				if (result != null)
				{
					return result;
				}

				// Connection problems take precedence over all node data and are checked in this
				// order: service, instrument known, then instrument connected.
				if (!m_infobag.Connected)
				{
					// lost connection to service and/or instrument
					if (!m_infobag.ServiceConnected)
					{
						result = new State()
							{
								Description = "This program is not connected to the service managing the connection to the instrument.",
								SystemMode = SystemMode.Disconnected,
								SystemState = InstrumentState.ServiceIsDisconnected,
								ElapsedRuntime = null,
								MethodName = null,
								LastOpenedRawFileName = null,
								SequenceFileName = null,
								SequenceFileIndex = null,
							};

						m_lastPublishedState = result;
						return result;
					}
					else if (!m_infobag.InstrumentKnown)
					{
						// Unlike the other two disconnected cases, the mode here is the value -1
						// cast to SystemMode and the state is Error.
						result = new State()
							{
								Description = "The selected instrument is not or no longer hosted by the service managing instruments.",
								SystemMode = (SystemMode)(-1),
								SystemState = InstrumentState.Error,
								ElapsedRuntime = null,
								MethodName = null,
								LastOpenedRawFileName = null,
								SequenceFileName = null,
								SequenceFileIndex = null,
							};

						m_lastPublishedState = result;
						return result;
					}
					else
					{
						result = new State()
							{
								Description = "The instrument is not connected to the service managing the connection to the instrument.",
								SystemMode = SystemMode.Disconnected,
								SystemState = InstrumentState.Disconnected,
								ElapsedRuntime = null,
								MethodName = null,
								LastOpenedRawFileName = null,
								SequenceFileName = null,
								SequenceFileIndex = null,
							};

						m_lastPublishedState = result;
						return result;
					}
				}

				// determine system state
				InstrumentState systemState;
				// An "error" acquisition string sets DeviceStatus.Error, which overrides whatever
				// state the virtual instrument node reports.
				if (m_acquisitionState == DeviceStatus.Error)
				{
					systemState = InstrumentState.Error;
				}
				else
				{
					systemState = m_viState;
				}

				// procedure needs highest consideration
				if (m_procedureMode.HasValue)
				{
					// An active procedure wins over the acquisition mode: its description, mode
					// and percentage are used, while SystemState still comes from the computation
					// above.
					result = new State()
						{
							Description = m_procedureDescription,
							SystemMode = m_procedureMode.Value,
							SystemState = systemState,
							ElapsedRuntime = m_procedurePercentage,
							MethodName = m_methodName,
							LastOpenedRawFileName = m_lastOpenedRawFileName,
							SequenceFileName = m_sequenceFileName,
							SequenceFileIndex = m_sequenceFileIndex,
						};

					m_lastPublishedState = result;
					return result;
				}

				// determine descriptive text
				string description = "The instrument is in an unknown state.";
				// Any state without a case keeps the "unknown state" text.
				switch (systemState)
				{
                    case InstrumentState.Initializing:      
                        // The instrument is initializing.
						description = "The instrument is initializing.";
						break;

                    case InstrumentState.ReadyForMethod: 
                        // The instrument is ready to load a method.
					    switch ( m_acquisitionMode ?? (SystemMode)(-1)) {
						    case SystemMode.On:
							    description = "The instrument is running and ready to load a method.";
							    break;
						    case SystemMode.Standby:
							    description = "The instrument is in standby but ready to load a method.";
							    break;
						    default:
							    description = "The instrument is ready to load a method.";
							    break;
					    }
						break;

                    case InstrumentState.LoadingMethod: 
						description = "The instrument is loading a method.";
						break;

                    case InstrumentState.ArmingMethod: 
						description = "After method loading the instrument is setting up everything to start immediately, but it has not started operation yet.";
						break;

                    case InstrumentState.ArmedForRun: 
						description = "The instrument is ready to run a method.";
						break;

                    case InstrumentState.WaitingForContactClosure: 
						description = "The instrument has been started but waits for a contact closure or another trigger.";
						break;

                    case InstrumentState.Acquiring: 
						description = "The instrument acquires data. The instrument closes the data file before it leaves this state.";
						break;

                    case InstrumentState.Shuttingdown: 
						description = "The instrument is doing some post operation cleanup.";
						break;

                    case InstrumentState.Error: 
						description = "The instrument entered an error condition. The user may has to start the instrument setup program or has to reset the instrument electronics to resolve the error.";
						break;

                    case InstrumentState.Busy: 
						description = "The instrument is busy somehow, usually due to a maintenance operation or running procedure.";
						break;

                    case InstrumentState.Disconnected: 
						description = "The instrument software has lost the connection to the instrument.";
						break;

                    case InstrumentState.Standby: 
						description = "From the standby state it should take a very short time to be able to continue work.";
						break;

                    case InstrumentState.Off: 
						description = "As much hardware as possible is turned off by software. Some amount of time should be expected so that operation can be performed with best precision after turning on again.";
						break;

                    case InstrumentState.ServiceIsDisconnected: 
						description = "There exists no connection to the service keeping the connection to the instrument.";
						break;

                    case InstrumentState.WaitingForLamps: 
						description = "The instrument waits for some lamp to become ready.";
						break;

                    case InstrumentState.HardwareError: 
						description = "The instrument is still not ready to perform any operation.";
						break;

                    case InstrumentState.Controlled: 
						description = "The device is under direct control of a user or GUI program.";
						break;
				}

				// Without a parsed acquisition mode, SystemMode falls back to Controlled. Example:
				// acquisition "ready;10;40" with VI state ReadyForMethod gives mode On,
				// ElapsedRuntime 25 and "running and ready to load a method".
				result = new State()
					{
						Description = description,
						SystemMode = m_acquisitionMode ?? SystemMode.Controlled,
						SystemState = systemState,
						ElapsedRuntime = m_acquisitionPercentage,
						MethodName = m_methodName,
						LastOpenedRawFileName = m_lastOpenedRawFileName,
						SequenceFileName = m_sequenceFileName,
						SequenceFileIndex = m_sequenceFileIndex,
					};

				m_lastPublishedState = result;
				return result;
			}
		}

        #endregion // Properties (public)

        #region Methods (public)

        /// <summary>
        /// Only On, Off and Standby are sent, as the "Mode" menu entry with the mode's name; any
        /// other value returns InvalidArgument without contacting the node.
        /// </summary>
        internal ChangeResult SetState(SystemMode mode)
        {
            bool success;
			switch ( mode) {
				case SystemMode.On:
					success = m_acquisition.ExecuteContextMenu("Mode", "On");
					break;
				case SystemMode.Off:
					success = m_acquisition.ExecuteContextMenu("Mode", "Off");
					break;
				case Brimerel.Interfaces.InstrumentAccess_V1.Control.Acquisition.SystemMode.Standby:
					success = m_acquisition.ExecuteContextMenu("Mode", "Standby");
					break;
				default:
					return ChangeResult.InvalidArgument;
			}
            if (success) {
                return ChangeResult.Success;
            }

            // After a failed command, a Disconnected acquisition mode is reported as Forbidden
            // rather than Failed.
            if (m_acquisitionMode == Brimerel.Interfaces.InstrumentAccess_V1.Control.Acquisition.SystemMode.Disconnected)
            {
				return ChangeResult.Forbidden;
			}

			return ChangeResult.Failed;
		}

		#endregion // Methods (public)

		#region Methods (private)

		/// <summary>
		/// Analyze the node's current state and set our fields according to its value if it has changed.
		/// </summary>
		/// <param name="treeData">The node's new state.</param>
		private void ProcessAcquisitionNodeData(ControlTreeData treeData)
		{
			// A null node value is treated as an empty string, so the comparison and Split below
			// work.
			string newRaw = ((treeData == null) ? "" : treeData.Value);
			// An unchanged string returns early and keeps the current fields.
			if (m_rawAcquisition == newRaw)
			{
				return;
			}
			m_rawAcquisition = newRaw;

			// process new value
			double? percentage = null;
			SystemMode? systemMode = null;
			DeviceStatus? systemState = null;

			// The expected format is "mode;elapsed;total".
			string[] acquisition = m_rawAcquisition.Split(';');

			double elapsed;
			double total;
			// Both numbers are parsed with the invariant culture and must lie in [0, 100000). Any
			// other shape leaves mode, percentage and error status all null.
			if (
				acquisition.Length == 3
				&& double.TryParse(acquisition[1], NumberStyles.Float, NumberFormatInfo.InvariantInfo, out elapsed)
				&& double.TryParse(acquisition[2], NumberStyles.Float, NumberFormatInfo.InvariantInfo, out total)
				&& elapsed >= 0
				&& elapsed < 100000
				&& total >= 0
				&& total < 100000
				)
			{
				// A total of 0 gives 0 percent instead of a division by zero.
				if (total <= 0)
				{
                    percentage = 0;
				}
				else
				{
                    percentage = elapsed * 100 / total;
				}

				// The mode word is matched after trimming and lowercasing, so " Running" and
				// "RUNNING" both match.
				switch (acquisition[0].Trim().ToLowerInvariant())
				{
					case "off":
						systemMode = SystemMode.Off;
						break;

					case "standby":
						systemMode = SystemMode.Standby;
						break;

					// "error" maps to Off plus DeviceStatus.Error, which CurrentState turns into
					// InstrumentState.Error.
					case "error":
						systemMode = SystemMode.Off;
						systemState = DeviceStatus.Error;
						break;

					case "ready":
						systemMode = SystemMode.On;
						break;

					// "preparing", "running" and "finishing" all map to Running, the mode that
					// PauseOperation and CancelAcquisition accept.
					case "preparing":
						systemMode = SystemMode.Running;
						break;

					case "running":
						systemMode = SystemMode.Running;
						break;

					case "finishing":
						systemMode = SystemMode.Running;
						break;

					case "pause":
						systemMode = SystemMode.Paused;
						break;

					case "busy":
						systemMode = SystemMode.Controlled;
						break;

					case "xcalibur":
						systemMode = SystemMode.DirectControl;
						break;

					// An unknown mode word also drops the percentage, so mode and percentage are
					// null together.
					default:
						percentage = null;
						break;
				}
			}

			// All three fields are overwritten, so an Error status from an earlier string does not
			// carry over.
			m_acquisitionMode = systemMode;
			m_acquisitionPercentage = percentage;
			m_acquisitionState = systemState;
		}

		/// <summary>
		/// Analyze the node's current state and set our fields according to its value if it has changed.
		/// </summary>
		/// <param name="treeData">The node's new state.</param>
		private void ProcessVirtualInstrumentNodeData(ControlTreeData treeData)
		{
			string newRaw = ((treeData == null) ? "" : treeData.Value);
			if (m_rawVi == newRaw)
			{
				return;
			}
			m_rawVi = newRaw;

			// A non-integer value, or an integer that is not a defined InstrumentState, falls back
			// to Disconnected.
			InstrumentState viState = InstrumentState.Disconnected;

			int rawVi;
			if (
				int.TryParse(m_rawVi, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out rawVi)
				&& Enum.IsDefined(typeof(InstrumentState), rawVi)
				)
			{
				viState = (InstrumentState) rawVi;
			}

			m_viState = viState;
		}

		/// <summary>
		/// Analyze the node's current state and set our fields according to its value if it has changed.
		/// </summary>
		/// <param name="treeData">The node's new state.</param>
        private void ProcessProceduresNodeData(ControlTreeData treeData)
		{
			string newRaw = ((treeData == null) ? "" : treeData.Value);
            if (m_rawProcedures == newRaw)
			{
				return;
			}
            m_rawProcedures = newRaw;

			SystemMode? procedure = null;
			string description = null;
			double? percentage = null;
			bool isPaused = false;

            // The expected format is "procedure;percent;runstate".
            string[] procedures = m_rawProcedures.Split(';');
			double value;
			// The percentage must lie within [0, 100] inclusive and is used as is, without
			// scaling.
			if (
                procedures.Length == 3
				&& double.TryParse(procedures[1], NumberStyles.Float, NumberFormatInfo.InvariantInfo, out value)
				&& value >= 0
				&& value <= 100
				)
			{
                percentage = value;

                // An unknown procedure name leaves procedure and description null. CurrentState
                // reads the percentage only when a procedure mode is set, so the percentage is
                // then ignored.
                switch (procedures[0].Trim().ToLowerInvariant())
				{
                    case "calibrate":
                    case "calibratecustomized":
						procedure = SystemMode.Calibrating;
						description = "The instrument calibrates its hardware";
						break;

                    case "evaluate":
                    case "evaluatecustomized":
						procedure = SystemMode.Evaluating;
						description = "The instrument is evaluating its hardware calibration";
						break;

                    case "autotune":
						procedure = SystemMode.Autotuning;
						description = "The instrument performs an auto-tune process";
						break;

                    case "bakeout":
						procedure = SystemMode.BakingOut;
						description = "The instrument is baking-out the vacuum chamber";
						break;
				}

                // The third field must be "paused" or "running". Anything else clears procedure
                // and percentage; a description set above survives, but CurrentState reads it only
                // alongside a procedure mode.
                switch (procedures[2].Trim().ToLowerInvariant())
				{
					case "paused":
						isPaused = true;
						break;

					case "running":
						isPaused = false;
						break;

					default:
						percentage = null;
						procedure = null;
						isPaused = false;
						break;
				}
			}

			// Example: "autotune;40;paused" gives AutotuningPaused, 40 percent and "The instrument
			// performs an auto-tune process, but it has paused this action."
			if (isPaused && procedure.HasValue)
			{
				// turn paused mode into corresponding paused description
				description = description + ", but it has paused this action.";
				switch (procedure.Value)
				{
					case SystemMode.Calibrating:
						procedure = SystemMode.CalibrationPaused;
						break;
					case SystemMode.Evaluating:
						procedure = SystemMode.EvaluationPaused;
						break;
					case SystemMode.Autotuning:
						procedure = SystemMode.AutotuningPaused;
						break;
					case SystemMode.BakingOut:
						procedure = SystemMode.BakingOutPaused;
						break;
				}
			}
			else if (description != null)
			{
				description = description + ".";
			}

            // All three procedure fields are replaced on each changed string; a null mode means no
            // procedure is active.
            m_procedureMode = procedure;
            m_procedurePercentage = percentage;
            m_procedureDescription = description;
		}

        #endregion // Methods (private)

        #region Events (handle)

		/// <summary>
		/// A part of the information bag's status has changed.
		/// </summary>
		/// <param name="sender">The event sender, should be the info bag instance.</param>
		/// <param name="e">The event parameters.</param>
		private void InfoBag_StatusChanged(object sender, EventArgs e)
		{
			// Connection and title changes alter no parsed field, so only the cache is
			// invalidated.
			FireContentMayHaveChanged();
		}

		/// <summary>
		/// A node in the server appears to have changed.
		/// </summary>
		/// <param name="sender">The event sender, should be the affected node.</param>
		/// <param name="e">The event parameters.</param>
		private void Acquisition_DataChanged(object sender, ControlTreeDataEventArgs e)
		{
			// The node is parsed before the event fires, so a state rebuilt by a subscriber
			// already sees the new fields.
			ProcessAcquisitionNodeData(e.TreeData);
			FireContentMayHaveChanged();
		}

		/// <summary>
		/// A node in the server appears to have changed.
		/// </summary>
		/// <param name="sender">The event sender, should be the affected node.</param>
		/// <param name="e">The event parameters.</param>
		private void VirtualInstrument_DataChanged(object sender, ControlTreeDataEventArgs e)
		{
			ProcessVirtualInstrumentNodeData(e.TreeData);
			FireContentMayHaveChanged();
		}

		/// <summary>
		/// A node in the server appears to have changed.
		/// </summary>
		/// <param name="sender">The event sender, should be the affected node.</param>
		/// <param name="e">The event parameters.</param>
        private void Procedures_DataChanged(object sender, ControlTreeDataEventArgs e)
		{
            ProcessProceduresNodeData(e.TreeData);
			FireContentMayHaveChanged();
		}

        #endregion // Events (handle)

        #region IState members

        /// <summary>
        /// With transmit false this is a dry run that only reports whether pausing is allowed now.
        /// It is refused while any procedure is active or unless the acquisition mode is Running; a
        /// null mode counts as Off.
        /// </summary>
        internal bool PauseOperation(bool transmit)
        {
            if (m_procedureMode.HasValue) {
                return false;
            }

            if ((m_acquisitionMode ?? SystemMode.Off) != SystemMode.Running) {
                return false;
            }

            if (!transmit) {
                return true;
            }

            // Sends "Pause" with an empty argument and returns the node's success flag.
            return m_acquisition.ExecuteContextMenu("Pause", "");
        }

        /// <summary>
        /// Mirrors PauseOperation but requires the Paused mode, and sends "Resume" when transmit is
        /// true.
        /// </summary>
        internal bool ResumeOperation(bool transmit)
        {
            if (m_procedureMode.HasValue) {
                return false;
            }

            if ((m_acquisitionMode ?? SystemMode.Off) != SystemMode.Paused) {
                return false;
            }

            if (!transmit) {
                return true;
            }

            return m_acquisition.ExecuteContextMenu("Resume", "");
        }

        internal ChangeResult StartAcquisition(String parameters)
        {
            // Starting is allowed only from On. Other modes, including a null mode, return Failed
            // without contacting the node.
            if ((m_acquisitionMode ?? SystemMode.Off) != SystemMode.On) {
                return ChangeResult.Failed;
            }

            // The parameters string is passed unchanged as the "Start" menu argument.
            var result = m_acquisition.ExecuteContextMenu("Start", parameters);
            if (result) {
                return ChangeResult.Success;
            }

            if (m_acquisitionMode == Brimerel.Interfaces.InstrumentAccess_V1.Control.Acquisition.SystemMode.Disconnected) {
                return ChangeResult.Forbidden;
            }

            return ChangeResult.Failed;
        }

        internal ChangeResult CancelAcquisition()
        {
            // "Stop" is sent only while Running or Paused; any other mode returns Failed without
            // contacting the node.
            switch (m_acquisitionMode ?? SystemMode.Off) {
                case SystemMode.Running:
                case SystemMode.Paused:
                    var result = m_acquisition.ExecuteContextMenu("Stop", "");
                    if (result) {
                        return ChangeResult.Success;
                    }

                    if (m_acquisitionMode == Brimerel.Interfaces.InstrumentAccess_V1.Control.Acquisition.SystemMode.Disconnected) {
                        return ChangeResult.Forbidden;
                    }

                    return ChangeResult.Failed;
            }

            return ChangeResult.Failed;
        }
        #endregion // IState members

        #region Fields

        /// <summary>
        /// The info bag supplies the connection flags read in CurrentState and the events that only
        /// invalidate the cache.
        /// </summary>
        private InfoBag m_infobag;
        private FullNodeInfo m_acquisition;
        private FullNodeInfo m_virtualInstrument;
        private FullNodeInfo m_procedures;

        /// <summary>
        /// These are set together by ProcessProceduresNodeData; a non-null mode makes CurrentState
        /// report the procedure and blocks pause and resume.
        /// </summary>
        private SystemMode? m_procedureMode;
        private double? m_procedurePercentage;
        private string m_procedureDescription;

        /// <summary>
        /// These are set together by ProcessAcquisitionNodeData; they are null whenever the
        /// acquisition string is malformed.
        /// </summary>
        private SystemMode? m_acquisitionMode;
        private double? m_acquisitionPercentage;
        private DeviceStatus? m_acquisitionState;

        /// <summary>
        /// These four are copied into every State built from node data.
        /// </summary>
        private string m_methodName;
        private string m_lastOpenedRawFileName;
        private string m_sequenceFileName;
        private int? m_sequenceFileIndex;
        /// <summary>
        /// The raw strings start empty to match the null-data case, so an absent node skips
        /// parsing.
        /// </summary>
        private string m_rawVi = "";
        /// <summary>
        /// Starts as Disconnected, the same fallback ProcessVirtualInstrumentNodeData uses for
        /// unparsable values.
        /// </summary>
        private InstrumentState m_viState = InstrumentState.Disconnected;
        private string m_rawAcquisition = "";
        private string m_rawProcedures = "";

        /// <summary>
        /// Cached result of CurrentState; null means the next read rebuilds it.
        /// </summary>
        private State m_lastPublishedState;
        #endregion // Fields
	}
}
