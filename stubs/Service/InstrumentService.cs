/*
 * Stand-in for the instrument service and the instruments it hosts: a plain in-process service.
 * It hosts instruments by id; each instrument has control-tree nodes with data and context menus,
 * answers context-menu commands as a plain device does, grants direct access locks and streams
 * its acquisitions. The side acting as the instrument drives it through HostedInstrument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.Prometheus.Cmd.Net;
using Brimerel.Prometheus.Cmd.Net.InstrumentControl;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Data.SharedMemory;
using Brimerel.Prometheus.Manager.Client;
using Brimerel.Prometheus.Manager.Cmd;
using Brimerel.Prometheus.Manager.Cmd.Net;
using Brimerel.Prometheus.Manager.Remoting;

namespace Brimerel.Prometheus.Manager
{
	public static class InstrumentService
	{
		private static readonly Dictionary<int, HostedInstrument> s_instruments = new Dictionary<int, HostedInstrument>();
		private static readonly List<InfoBag> s_bags = new List<InfoBag>();
		private static bool s_running = true;

		/// <summary>Whether the service runs; clients lose their connection while it does not.</summary>
		public static bool Running
		{
			get { return s_running; }
			set
			{
				s_running = value;
				Refresh();
			}
		}

		/// <summary>Hosts an instrument under the id, with the nodes every instrument has.</summary>
		public static HostedInstrument Host(int id)
		{
			var instrument = new HostedInstrument(id);
			lock (s_instruments)
				s_instruments[id] = instrument;
			Refresh();
			return instrument;
		}

		/// <summary>Stops hosting the instrument.</summary>
		public static void Drop(int id)
		{
			lock (s_instruments)
				s_instruments.Remove(id);
			Refresh();
		}

		internal static HostedInstrument Find(int id)
		{
			HostedInstrument instrument;
			lock (s_instruments)
				s_instruments.TryGetValue(id, out instrument);
			return instrument;
		}

		internal static void Attach(InfoBag bag)
		{
			lock (s_bags)
				s_bags.Add(bag);
		}

		internal static InfoBag[] Bags
		{
			get { lock (s_bags) return s_bags.ToArray(); }
		}

		internal static void Refresh()
		{
			foreach (var bag in Bags)
				bag.Refresh();
		}

		internal static ServicedCommand Serve(ServicedCommand command)
		{
			var lockRequest = command as DirectAccessLockRequest;
			if (lockRequest != null)
			{
				var instrument = Find(lockRequest.Id);
				if (instrument == null)
					return new ExceptionReply(new InvalidOperationException("The instrument is not hosted."));
				return new BoolReply(instrument.Lock(lockRequest.Operation));
			}
			var startInfoRequest = command as GetStartAcquisitionInfo;
			if (startInfoRequest != null)
			{
				var instrument = Find(startInfoRequest.UsedId);
				var running = instrument == null ? null : instrument.RunningAcquisition;
				return running == null ? null : new StartAcquisitionInfoReply(running);
			}
			return new ExceptionReply(new NotSupportedException("The service does not know this command."));
		}
	}

	public class HostedInstrument
	{
		private class Node
		{
			internal string Name;
			internal ControlTreeData Data;
			internal ControlTreeContextItem[] Menu;
		}

		private readonly Dictionary<ulong, Node> m_nodes = new Dictionary<ulong, Node>();
		private bool m_connected = true;
		private bool m_exclusiveLock;
		private int m_sharedLocks;
		private int m_acquisitionNumber;

		internal HostedInstrument(int id)
		{
			Id = id;
			Commands = new List<Tuple<ulong, string, string>>();
			SetNode((ulong)WellKnownNode.Acquisition, "Acquisition", "off;0;0",
				new ControlTreeContextItem("Mode", "list:On,Standby,Off", "On", "Switches the instrument."),
				new ControlTreeContextItem("Start", "text", "", "Starts an acquisition with the run settings given."),
				new ControlTreeContextItem("Pause", "button", "", "Pauses the acquisition."),
				new ControlTreeContextItem("Resume", "button", "", "Resumes the acquisition."),
				new ControlTreeContextItem("Stop", "button", "", "Stops the acquisition."));
			SetNode((ulong)WellKnownNode.VirtualInstrument, "VirtualInstrument", "12");
			SetNode((ulong)WellKnownNode.Procedures, "Procedures", "");
			SetNode((ulong)WellKnownNode.SecurityRoleSetting, "SecurityRoleSetting", "User",
				new ControlTreeContextItem("Set", "list:Monitor,User,Service,Factory,Developer", "User", "Switches the user role."));
			SetNode((ulong)WellKnownNode.MsTunefileAccess, "MsTunefileAccess", "unmodified;",
				new ControlTreeContextItem("Load", "text", "", "Loads a tune file."),
				new ControlTreeContextItem("Save", "text", "", "Stores the tune file."));
			SetNode((ulong)WellKnownNode.DirectMethodAccess, "DirectMethodAccess", "",
				new ControlTreeContextItem("Submit", "text", "", "Changes the running method."));
			SetNode((ulong)WellKnownNode.OutOfTheBlue, "OutOfTheBlue", "",
				new ControlTreeContextItem("SetRepeatingScan", "text", "", "Sets the repeating scan."),
				new ControlTreeContextItem("SetCustomScan", "text", "", "Sets the next custom scan."));
			SetNode((ulong)WellKnownNode.UserDefinedScan, "UserDefinedScan", "0",
				new ControlTreeContextItem("FirstMass", "float:50,6000,0.01", "150", "First mass of the scan."),
				new ControlTreeContextItem("LastMass", "float:50,6000,0.01", "2000", "Last mass of the scan."),
				new ControlTreeContextItem("Resolution", "list:17500,35000,70000,140000", "70000", "Resolution of the scan."),
				new ControlTreeContextItem("Polarity", "list:Positive,Negative", "Positive", "Polarity of the scan."));
			SetNode((ulong)WellKnownNode.InstrumentName, "InstrumentName", "Instrument " + id);
			SetNode((ulong)WellKnownNode.SerialNumber, "SerialNumber", "SN" + id.ToString("D5"));
		}

		public int Id { get; private set; }

		/// <summary>Every command the instrument took: node, command and argument.</summary>
		public List<Tuple<ulong, string, string>> Commands { get; private set; }

		/// <summary>Whether the instrument is connected to the service.</summary>
		public bool Connected
		{
			get { return m_connected; }
			set
			{
				m_connected = value;
				InstrumentService.Refresh();
			}
		}

		/// <summary>Defines a node, or replaces its value and context menu.</summary>
		public void SetNode(ulong handle, string name, string value, params ControlTreeContextItem[] menu)
		{
			lock (m_nodes)
				m_nodes[handle] = new Node { Name = name, Menu = menu };
			SetValue(handle, value);
			foreach (var bag in OwnBags)
				bag.OnContextMenuChanged(handle);
		}

		/// <summary>Sets the value of a node that exists.</summary>
		public void SetValue(ulong handle, string value, DataStatus status = DataStatus.IsValid)
		{
			ControlTreeData data;
			lock (m_nodes)
				data = m_nodes[handle].Data = new ControlTreeData(value, null, null, status);
			foreach (var bag in OwnBags)
				bag.OnDataChanged(handle, data);
		}

		public string GetValue(ulong handle)
		{
			var data = DataOf(handle);
			return data == null ? null : data.Value;
		}

		internal string NameOf(ulong handle)
		{
			lock (m_nodes)
			{
				Node node;
				return m_nodes.TryGetValue(handle, out node) ? node.Name : null;
			}
		}

		internal ControlTreeData DataOf(ulong handle)
		{
			lock (m_nodes)
			{
				Node node;
				return m_nodes.TryGetValue(handle, out node) ? node.Data : null;
			}
		}

		internal ControlTreeContextItem[] MenuOf(ulong handle)
		{
			lock (m_nodes)
			{
				Node node;
				return m_nodes.TryGetValue(handle, out node) ? node.Menu : null;
			}
		}

		private IEnumerable<InfoBag> OwnBags
		{
			get { return InstrumentService.Bags.Where(b => b.BaseId == Id && b.Connected); }
		}

		/// <summary>Answers a context-menu command that the node offers, as the device does.</summary>
		internal bool Execute(ulong handle, string command, string argument)
		{
			var menu = MenuOf(handle);
			if (menu == null || !menu.Any(item => item.Name == command))
				return false;
			lock (Commands)
				Commands.Add(Tuple.Create(handle, command, argument));
			if (command == "Set")
				SetValue(handle, argument);
			else if (handle == (ulong)WellKnownNode.MsTunefileAccess)
				SetValue(handle, "unmodified;" + argument);
			else if (handle == (ulong)WellKnownNode.Acquisition)
			{
				string[] state = (GetValue(handle) ?? "off;0;0").Split(new[] { ';' }, 2);
				string times = state.Length == 2 ? state[1] : "0;0";
				switch (command)
				{
					case "Mode":
						SetValue(handle, (argument == "On" ? "ready" : argument.ToLowerInvariant()) + ";0;0");
						break;
					case "Start":
						SetValue(handle, "running;0;0");
						break;
					case "Pause":
						SetValue(handle, "pause;" + times);
						break;
					case "Resume":
						SetValue(handle, "running;" + times);
						break;
					case "Stop":
						SetValue(handle, "ready;0;0");
						break;
				}
			}
			return true;
		}

		internal bool Lock(DirectAccessLockRequest.OperationType operation)
		{
			lock (m_nodes)
			{
				switch (operation)
				{
					case DirectAccessLockRequest.OperationType.RequestExclusive:
						if (m_exclusiveLock || m_sharedLocks > 0)
							return false;
						m_exclusiveLock = true;
						return true;
					case DirectAccessLockRequest.OperationType.RequestShared:
						if (m_exclusiveLock)
							return false;
						m_sharedLocks++;
						return true;
					default:
						if (m_exclusiveLock)
							m_exclusiveLock = false;
						else if (m_sharedLocks > 0)
							m_sharedLocks--;
						return true;
				}
			}
		}

		/// <summary>The acquisition that has started and not ended, or null.</summary>
		internal StartAcquisitionInfo RunningAcquisition { get; private set; }

		private int StreamId
		{
			get { return (m_acquisitionNumber << 16) | Id; }
		}

		/// <summary>Opens an acquisition stream; the headers describe the tune data, trailer and status log.</summary>
		public void StartAcquisition(string initString, string tuneData, string trailer, string statusLog, string trueFileName)
		{
			m_acquisitionNumber++;
			var info = new StartAcquisitionInfo(StreamId, initString, tuneData, trailer, statusLog, trueFileName);
			info.Synchronized = true;
			RunningAcquisition = info;
			foreach (var bag in StreamBags)
				bag.Source.OnStartAcquisition(new StartAcquisitionInfoEventArgs(info));
		}

		/// <summary>Streams one scan of the current acquisition.</summary>
		public void ScanDone(ScanInfo scan)
		{
			foreach (var bag in StreamBags)
				bag.Source.OnScanDone(new ScanDoneInfoEventArgs(new ScanDoneInfo(StreamId, scan)));
		}

		public void EndAcquisition()
		{
			RunningAcquisition = null;
			foreach (var bag in StreamBags)
				bag.Source.OnEndAcquisition(new EndAcquisitionInfoEventArgs(new EndAcquisitionInfo(StreamId)));
		}

		/// <summary>Sends the analog trace values of one time to this instrument's clients.</summary>
		public void AnalogTraces(string traceInfo)
		{
			foreach (var bag in OwnBags)
				bag.Link.Source.OnAnalogTraces(new AnalogTracesInfoEventArgs(new AnalogTracesInfo(traceInfo)));
		}

		/// <summary>The acquisition stream reaches every connected client of the service.</summary>
		private IEnumerable<Synchronizer> StreamBags
		{
			get { return InstrumentService.Bags.Where(b => b.Connected).Select(b => b.Link); }
		}
	}
}
