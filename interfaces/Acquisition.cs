/*
 * Declares the acquisition control contract: the mode and state enums, a state snapshot, the
 * acquisition interface with its mode factories and waits, and the workflow types of the Exactive
 * extension. A caller gets a mode object from one of the Create methods and passes it to SetMode.
 * Otherwise it builds a workflow with a Create method of IExactiveAcquisition and passes it to
 * StartAcquisition. Both calls report a ChangeResult.
 */
using System;
using System.Collections.Generic;

namespace Brimerel.Interfaces.InstrumentAccess_V1.Control.Acquisition
{
	/// <summary>
	/// Values 0 to 8 are plain modes, 100 to 103 running procedures and 200 to 203 their paused
	/// forms. Each paused value is its procedure plus 100, as Calibrating 100 and CalibrationPaused
	/// 200.
	/// </summary>
	public enum SystemMode
	{
		Disconnected = 0,
		Off = 1,
		Standby = 2,
		On = 3,
		Starting = 4,
		DirectControl = 5,
		Running = 6,
		/// <summary>
		/// An alias: Acquiring and Running are both 6, so they compare equal and a switch cannot
		/// list both as cases.
		/// </summary>
		Acquiring = Running,
		Paused = 7,
		Controlled = 8,
		Calibrating = 100,
		Evaluating = 101,
		Autotuning = 102,
		BakingOut = 103,
		CalibrationPaused = 200,
		EvaluationPaused = 201,
		AutotuningPaused = 202,
		BakingOutPaused = 203,
	}

	public enum InstrumentState
	{
		Disconnected = 0,
		Initializing = 1,
		ReadyForMethod = 2,
		LoadingMethod = 3,
		ArmingMethod = 4,
		ArmedForRun = 5,
		WaitingForContactClosure = 6,
		Acquiring = 7,
		Shuttingdown = 8,
		Error = 9,
		Busy = 10,
		Standby = 11,
		Off = 12,
		ServiceIsDisconnected = 13,
		WaitingForLamps = 14,
		HardwareError = 15,
		Controlled = 16,
	}

	public enum ChangeResult
	{
		Success = 0,
		/// <summary>
		/// OK is the same value as Success, 0.
		/// </summary>
		OK = Success,
		Pending = 1,
		ModeConflict = 2,
		IncompatibleMode = 3,
		UnsupportedMode = 4,
		InvalidArgument = 5,
		Forbidden = 6,
		Failed = 7,
	}

	public enum AcquisitionContinuation
	{
		On = 0,
		Standby = 1,
		Off = 2,
	}

	public interface IState
	{
		string Description { get; }
		SystemMode SystemMode { get; }
		InstrumentState SystemState { get; }
		double? ElapsedRuntime { get; }
		string MethodName { get; }
		string LastOpenedRawFileName { get; }
		string SequenceFileName { get; }
		int? SequenceFileIndex { get; }
	}

	public abstract class StateChangedEventArgs : EventArgs
	{
		public IState State { get; protected set; }
	}

	public interface IAcquisition
	{
		IState State { get; }
		event EventHandler<StateChangedEventArgs> StateChanged;
		bool CanPause { get; }
		bool CanResume { get; }
		ChangeResult SetMode(Modes.IMode newMode);
		bool Pause();
		bool Resume();
		ChangeResult CancelAcquisition();
		Modes.IOnMode CreateOnMode();
		Modes.IOffMode CreateOffMode();
		Modes.IStandbyMode CreateStandbyMode();
		Modes.IForcedOffMode CreateForcedOffMode();
		Modes.IForcedStandbyMode CreateForcedStandbyMode();
		/// <summary>
		/// The element type of the params array picks the overload, so a call must pass at least
		/// one mode or state; with none, both overloads match and the call does not compile.
		/// </summary>
		bool WaitFor(TimeSpan duration, params SystemMode[] modes);
		bool WaitFor(TimeSpan duration, params InstrumentState[] states);
		bool WaitForOtherThan(TimeSpan duration, params SystemMode[] modes);
		bool WaitForOtherThan(TimeSpan duration, params InstrumentState[] states);
	}
}

namespace Brimerel.Interfaces.InstrumentAccess_V1.Control.Acquisition.Modes
{
	public interface IMode
	{
		IDictionary<string, string> AdditionalValues { get; }
	}

	public interface IOnMode : IMode { }

	public interface IOffMode : IMode { }

	public interface IStandbyMode : IMode { }

	public interface IForcedOffMode : IMode { }

	public interface IForcedStandbyMode : IMode { }
}

namespace Brimerel.Interfaces.InstrumentAccess_V1.Control.Acquisition.Workflow
{
	public interface IAcquisitionWorkflow
	{
		string RawFileName { get; set; }
		AcquisitionContinuation Continuation { get; set; }
		string SampleName { get; set; }
		string Comment { get; set; }
	}
}

namespace Brimerel.Interfaces.ExactiveAccess_V1.Control.Acquisition.Workflow
{
	public interface ITrigger
	{
		string Name { get; }
	}

	/// <summary>
	/// Shares its simple name with the base workflow it extends, hence the qualified base; it adds
	/// only the trigger.
	/// </summary>
	public interface IAcquisitionWorkflow : InstrumentAccess_V1.Control.Acquisition.Workflow.IAcquisitionWorkflow
	{
		ITrigger Trigger { get; set; }
	}

	public interface IAcquisitionLimitedByCount : IAcquisitionWorkflow
	{
		int NumberOfScans { get; set; }
	}

	public interface IAcquisitionLimitedByTime : IAcquisitionWorkflow
	{
		TimeSpan Duration { get; set; }
	}

	public interface IAcquisitionMethodRun : IAcquisitionWorkflow
	{
		string MethodName { get; set; }
		TimeSpan? Duration { get; set; }
	}
}

namespace Brimerel.Interfaces.ExactiveAccess_V1.Control.Acquisition
{
	using Brimerel.Interfaces.InstrumentAccess_V1.Control.Acquisition;
	using Brimerel.Interfaces.ExactiveAccess_V1.Control.Acquisition.Workflow;

	public interface IExactiveAcquisition : IAcquisition
	{
		/// <summary>
		/// Through the using directives the parameter is the Exactive workflow from the Workflow
		/// namespace. So the count, time and method workflows below are accepted, and a plain base
		/// workflow is not.
		/// </summary>
		ChangeResult StartAcquisition(IAcquisitionWorkflow acquisition);
		IAcquisitionWorkflow CreatePermanentAcquisition();
		IAcquisitionLimitedByCount CreateAcquisitionLimitedByCount(int count);
		IAcquisitionLimitedByTime CreateAcquisitionLimitedByDuration(TimeSpan duration);
		IAcquisitionMethodRun CreateMethodAcquisition(string methodFileName);
		IAcquisitionMethodRun CreateMethodAcquisition(string methodFileName, TimeSpan duration);
		string[] TriggerNames { get; }
		ITrigger CreateTrigger(string triggerName);
	}
}
