/*
 * Stand-in for the instrument service's client objects: the InfoBag of one instrument, the nodes
 * it tracks, its synchronizer with the acquisition stream, and the instrument's settings. Like a
 * remote cache, a bag starts unconnected; connecting delivers the current data of every node
 * tracked so far and raises ConnectionChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Brimerel.Prometheus.Cmd.Net;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Manager.Cmd;
using Brimerel.Prometheus.Manager.Cmd.Net;
using Brimerel.Prometheus.Manager.Remoting;

namespace Brimerel.Prometheus.Manager.Client
{
	public class InfoBag
	{
		private readonly Dictionary<ulong, FullNodeInfo> m_nodes = new Dictionary<ulong, FullNodeInfo>();
		private bool m_connectRequested;
		private int m_status;

		public InfoBag(int instrumentId)
		{
			BaseId = instrumentId;
			UsedId = instrumentId;
			Link = new Synchronizer(this);
			InstrumentService.Attach(this);
		}

		public int BaseId { get; private set; }
		public int UsedId { get; private set; }

		public bool ServiceConnected
		{
			get { return m_connectRequested && InstrumentService.Running; }
		}

		public bool InstrumentKnown
		{
			get { return Instrument != null; }
		}

		public bool Connected
		{
			get { return (m_status & 4) != 0; }
		}

		public event EventHandler ConnectionChanged;

		/// <summary>Raised when the instrument's title changes; the stand-in's never does.</summary>
		public event EventHandler TitleChanged
		{
			add { }
			remove { }
		}

		public ISynchronizer Synchronizer
		{
			get { return Link; }
		}

		internal Synchronizer Link { get; private set; }

		internal HostedInstrument Instrument
		{
			get { return InstrumentService.Running ? InstrumentService.Find(BaseId) : null; }
		}

		/// <summary>Connects to the service.</summary>
		public void Connect()
		{
			m_connectRequested = true;
			Refresh();
		}

		public ServicedCommand Service(ServicedCommand command)
		{
			return Link.Service.Service(command);
		}

		public FullNodeInfo Track(WellKnownNode node)
		{
			return Track(new ControlTreeHandle((ulong)node), node.ToString());
		}

		public FullNodeInfo Track(ControlTreeHandle handle, string name)
		{
			lock (m_nodes)
			{
				FullNodeInfo info;
				if (!m_nodes.TryGetValue(handle.Value, out info))
					m_nodes[handle.Value] = info = new FullNodeInfo(this, handle, name);
				return info;
			}
		}

		private FullNodeInfo[] TrackedNodes
		{
			get { lock (m_nodes) return new List<FullNodeInfo>(m_nodes.Values).ToArray(); }
		}

		internal void Refresh()
		{
			var instrument = Instrument;
			bool connected = ServiceConnected && instrument != null && instrument.Connected;
			int status = (ServiceConnected ? 1 : 0) | (instrument != null ? 2 : 0) | (connected ? 4 : 0);
			if (status == m_status)
				return;
			bool connecting = connected && !Connected;
			m_status = status;
			if (connecting)
				foreach (var node in TrackedNodes)
				{
					node.OnDataChanged(instrument.DataOf(node.Handle.Value));
					node.OnContextMenuChanged();
				}
			var handler = ConnectionChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		internal void OnDataChanged(ulong handle, ControlTreeData data)
		{
			var node = Tracked(handle);
			if (node != null)
				node.OnDataChanged(data);
		}

		internal void OnContextMenuChanged(ulong handle)
		{
			var node = Tracked(handle);
			if (node != null)
				node.OnContextMenuChanged();
		}

		private FullNodeInfo Tracked(ulong handle)
		{
			FullNodeInfo node;
			lock (m_nodes)
				m_nodes.TryGetValue(handle, out node);
			return node;
		}

		internal bool Execute(ulong handle, string command, string argument)
		{
			var instrument = Instrument;
			return Connected && instrument != null && instrument.Execute(handle, command, argument);
		}
	}

	/// <summary>A node of the instrument's control tree, as one client tracks it.</summary>
	public class FullNodeInfo
	{
		private readonly InfoBag m_bag;
		private readonly string m_name;
		private bool m_autoAcquireContextMenu;

		internal FullNodeInfo(InfoBag bag, ControlTreeHandle handle, string name)
		{
			m_bag = bag;
			m_name = name;
			Handle = handle;
		}

		public ControlTreeHandle Handle { get; private set; }

		public string Name
		{
			get
			{
				var instrument = m_bag.Instrument;
				return (instrument == null ? null : instrument.NameOf(Handle.Value)) ?? m_name;
			}
		}

		public ControlTreeData Data
		{
			get { return m_bag.Connected ? m_bag.Instrument.DataOf(Handle.Value) : null; }
		}

		public ControlTreeContextItem[] ContextMenu
		{
			get { return m_bag.Connected ? m_bag.Instrument.MenuOf(Handle.Value) : null; }
		}

		/// <summary>While set, a connected node delivers its context menu through ContextMenuChanged.</summary>
		public bool AutoAcquireContextMenu
		{
			get { return m_autoAcquireContextMenu; }
			set
			{
				m_autoAcquireContextMenu = value;
				OnContextMenuChanged();
			}
		}

		public event EventHandler<ControlTreeDataEventArgs> DataChanged;
		public event EventHandler ContextMenuChanged;

		public bool ExecuteContextMenu(string command, string argument)
		{
			return m_bag.Execute(Handle.Value, command, argument);
		}

		internal void OnDataChanged(ControlTreeData data)
		{
			var handler = DataChanged;
			if (handler != null)
				handler(this, new ControlTreeDataEventArgs(data));
		}

		internal void OnContextMenuChanged()
		{
			var handler = ContextMenuChanged;
			if (handler != null && m_autoAcquireContextMenu && m_bag.Connected)
				handler(this, EventArgs.Empty);
		}
	}

	/// <summary>What the service tells of an instrument it hosts.</summary>
	public class InstrumentInfo
	{
		internal InstrumentInfo(int serverId, bool died)
		{
			ServerId = serverId;
			Died = died;
		}

		public int ServerId { get; private set; }
		public bool Died { get; private set; }
	}

	public interface ISynchronizer
	{
		SynchronizerSource Source { get; }
		TuneToService Service { get; }
		bool TryGetValue(int baseId, out InstrumentInfo info);
	}

	/// <summary>The acquisition stream as the synchronizer relays it.</summary>
	public class SynchronizerSource
	{
		public event EventHandler<StartAcquisitionInfoEventArgs> StartAcquisition;
		public event EventHandler<ScanDoneInfoEventArgs> ScanDone;
		public event EventHandler<EndAcquisitionInfoEventArgs> EndAcquisition;
		public event EventHandler<AnalogTracesInfoEventArgs> AnalogTraces;

		internal void OnStartAcquisition(StartAcquisitionInfoEventArgs e)
		{
			var handler = StartAcquisition;
			if (handler != null)
				handler(this, e);
		}

		internal void OnScanDone(ScanDoneInfoEventArgs e)
		{
			var handler = ScanDone;
			if (handler != null)
				handler(this, e);
		}

		internal void OnEndAcquisition(EndAcquisitionInfoEventArgs e)
		{
			var handler = EndAcquisition;
			if (handler != null)
				handler(this, e);
		}

		internal void OnAnalogTraces(AnalogTracesInfoEventArgs e)
		{
			var handler = AnalogTraces;
			if (handler != null)
				handler(this, e);
		}
	}

	internal class Synchronizer : ISynchronizer
	{
		internal Synchronizer(InfoBag bag)
		{
			Source = new SynchronizerSource();
			Service = new TuneToService(bag);
		}

		public SynchronizerSource Source { get; private set; }
		public TuneToService Service { get; private set; }

		public bool TryGetValue(int baseId, out InstrumentInfo info)
		{
			var instrument = InstrumentService.Running ? InstrumentService.Find(baseId) : null;
			info = instrument == null ? null : new InstrumentInfo(instrument.Id, !instrument.Connected);
			return info != null;
		}
	}

	/// <summary>The settings of one instrument.</summary>
	public class InstrumentSettings
	{
		/// <summary>The folder that holds the instruments' folders; the program's folder "Instruments" unless set.</summary>
		public static string Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Instruments");

		public InstrumentSettings(int instrumentId)
		{
			InstrumentPath = Path.Combine(Root, instrumentId.ToString(System.Globalization.CultureInfo.InvariantCulture));
			MacAddress = "";
		}

		/// <summary>The instrument's folder.</summary>
		public string InstrumentPath { get; private set; }

		public string MacAddress { get; private set; }
	}

	/// <summary>The instrument settings as the machine stores them.</summary>
	public class RegistryInstrumentSettings : InstrumentSettings
	{
		public RegistryInstrumentSettings(int instrumentId) : base(instrumentId)
		{
		}
	}
}
