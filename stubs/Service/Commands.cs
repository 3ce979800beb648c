/*
 * Stand-in for the instrument service's commands, replies and acquisition stream messages. A
 * stream message's server id holds the instrument's id in its low 16 bits and the acquisition's
 * running number above them.
 */
using System;
using Brimerel.Prometheus.Data.SharedMemory;

namespace Brimerel.Prometheus.Manager.Remoting
{
	/// <summary>A command sent to the service, or the service's reply.</summary>
	public class ServicedCommand
	{
	}

	public class BoolReply : ServicedCommand
	{
		public BoolReply(bool reply)
		{
			Reply = reply;
		}

		public bool Reply { get; private set; }
	}

	public class ExceptionReply : ServicedCommand
	{
		public ExceptionReply(Exception reply)
		{
			Reply = reply;
		}

		public Exception Reply { get; private set; }
	}

	/// <summary>Asks for the start information of the acquisition that is running.</summary>
	public class GetStartAcquisitionInfo : ServicedCommand
	{
		public GetStartAcquisitionInfo(int usedId)
		{
			UsedId = usedId;
		}

		public int UsedId { get; private set; }
	}

	public class StartAcquisitionInfoReply : ServicedCommand
	{
		internal StartAcquisitionInfoReply(Cmd.Net.StartAcquisitionInfo info)
		{
			ServerId = info.ServerId;
			InitString = info.InitString;
			TuneData = info.TuneData;
			Trailer = info.Trailer;
			StatusLog = info.StatusLog;
			TrueRawFileName = info.TrueFileName;
		}

		public int ServerId { get; private set; }
		public string InitString { get; private set; }
		public string TuneData { get; private set; }
		public string Trailer { get; private set; }
		public string StatusLog { get; private set; }
		public string TrueRawFileName { get; private set; }
	}

	/// <summary>One client's line to the service.</summary>
	public class TuneToService
	{
		internal TuneToService(Client.InfoBag bag)
		{
			m_bag = bag;
		}

		private readonly Client.InfoBag m_bag;

		/// <summary>True when the last command did not reach the service.</summary>
		public bool Error { get; private set; }

		public ServicedCommand Service(ServicedCommand command)
		{
			Error = !m_bag.ServiceConnected;
			return Error ? null : InstrumentService.Serve(command);
		}
	}
}

namespace Brimerel.Prometheus.Manager
{
	/// <summary>Locks the instrument for direct scans, or releases the lock.</summary>
	public class DirectAccessLockRequest : Remoting.ServicedCommand
	{
		public enum OperationType { RequestShared, RequestExclusive, Release }

		public DirectAccessLockRequest(int id, OperationType operation)
		{
			Id = id;
			Operation = operation;
		}

		public int Id { get; private set; }
		public OperationType Operation { get; private set; }
	}
}

namespace Brimerel.Prometheus.Manager.Cmd
{
	public static class Id
	{
		/// <summary>The instrument's part of a stream message's server id.</summary>
		public static int Server(int serverId)
		{
			return serverId & 0xFFFF;
		}
	}

	public class EndAcquisitionInfo
	{
		public EndAcquisitionInfo(int serverId)
		{
			ServerId = serverId;
		}

		public int ServerId { get; private set; }
	}

	public class EndAcquisitionInfoEventArgs : EventArgs
	{
		public EndAcquisitionInfoEventArgs(EndAcquisitionInfo command)
		{
			Command = command;
		}

		public EndAcquisitionInfo Command { get; private set; }
	}
}

namespace Brimerel.Prometheus.Cmd.Net
{
	public class ScanDoneInfo
	{
		public ScanDoneInfo(int serverId, ScanInfo scan)
		{
			ServerId = serverId;
			Scan = scan;
		}

		public int ServerId { get; private set; }
		public ScanInfo Scan { get; private set; }
	}

	public class ScanDoneInfoEventArgs : EventArgs
	{
		public ScanDoneInfoEventArgs(ScanDoneInfo command)
		{
			Command = command;
		}

		public ScanDoneInfo Command { get; private set; }
	}
}

namespace Brimerel.Prometheus.Manager.Cmd.Net
{
	/// <summary>What an acquisition starts with: the init string and the headers of its data.</summary>
	public class StartAcquisitionInfo
	{
		public StartAcquisitionInfo(int serverId, string initString, string tuneData, string trailer, string statusLog, string trueFileName)
		{
			ServerId = serverId;
			InitString = initString;
			TuneData = tuneData;
			Trailer = trailer;
			StatusLog = statusLog;
			TrueFileName = trueFileName;
		}

		/// <summary>The acquisition's running number; -1 for none.</summary>
		public int Id
		{
			get { return ServerId >> 16; }
		}

		public int ServerId { get; private set; }
		public string InitString { get; private set; }
		public string TuneData { get; private set; }
		public string Trailer { get; private set; }
		public string StatusLog { get; private set; }
		public string TrueFileName { get; private set; }

		/// <summary>True when the synchronizer relays it as it happens.</summary>
		public bool Synchronized { get; internal set; }
	}

	public class StartAcquisitionInfoEventArgs : EventArgs
	{
		public StartAcquisitionInfoEventArgs(StartAcquisitionInfo command)
		{
			Command = command;
		}

		public StartAcquisitionInfo Command { get; private set; }
	}

	/// <summary>The analog trace values at one time, as text.</summary>
	public class AnalogTracesInfo
	{
		public AnalogTracesInfo(string traceInfo)
		{
			TraceInfo = traceInfo;
		}

		public string TraceInfo { get; private set; }
	}

	public class AnalogTracesInfoEventArgs : EventArgs
	{
		public AnalogTracesInfoEventArgs(AnalogTracesInfo command)
		{
			Command = command;
		}

		public AnalogTracesInfo Command { get; private set; }
	}
}
