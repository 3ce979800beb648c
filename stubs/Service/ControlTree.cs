/*
 * Stand-in for the instrument software's control-tree types: node handles, node data, the
 * well-known nodes and the items of a node's context menu. A context item's selection says its
 * kind: "button", "text", "textline", "list:a,b,c", "int:min,max,inc" or "float:min,max,inc".
 */
using System;
using System.Globalization;
using Brimerel.Prometheus.Cmd.Net.InstrumentControl;

namespace Brimerel.Prometheus.Data
{
	public struct ControlTreeHandle
	{
		public ControlTreeHandle(ulong value)
		{
			Value = value;
		}

		public ulong Value { get; private set; }

		public static explicit operator ulong(ControlTreeHandle handle)
		{
			return handle.Value;
		}
	}

	/// <summary>The data of one node: value, unit, help and status.</summary>
	public class ControlTreeData
	{
		public ControlTreeData(string value, string unit, string help, DataStatus status)
		{
			Value = value;
			Unit = unit;
			Help = help;
			Status = status;
		}

		public string Value { get; private set; }
		public string Unit { get; private set; }
		public string Help { get; private set; }
		public DataStatus Status { get; private set; }
	}

	public class ControlTreeDataEventArgs : EventArgs
	{
		public ControlTreeDataEventArgs(ControlTreeData data)
		{
			TreeData = data;
		}

		public ControlTreeData TreeData { get; private set; }
	}

	/// <summary>The nodes every instrument has; each handle is a node number shifted by 16 bits.</summary>
	public enum WellKnownNode : ulong
	{
		Acquisition = 0x10000,
		VirtualInstrument = 0x20000,
		Procedures = 0x30000,
		SecurityRoleSetting = 0x40000,
		MsTunefileAccess = 0x50000,
		DirectMethodAccess = 0x60000,
		OutOfTheBlue = 0x70000,
		UserDefinedScan = 0x80000,
		DataTreeVersion = 0x90000,
		InstrumentName = 0xA0000,
		Manufacturer = 0xB0000,
		SerialNumber = 0xC0000,
		FirmwareVersion = 0xD0000,
		AnalogOutput1 = 0xE0000,
		AnalogOutput2 = 0xF0000,
		SystemTemperature = 0x100000,
		OdcInterlockStatus = 0x110000,
		LdtsTemperature = 0x120000,
		UserExportedTunefile = 0x130000,
		UserExportedMasstable = 0x140000,
		LdtsMasstableOffset = 0x150000,
		LdtsMasstableGain = 0x160000,
		CalibrationStatus = 0x170000,
	}

	public class ControlTreeContextItem
	{
		public enum ItemType { Button, Text, Textline, Listview, IntRange, FloatRange }

		public ControlTreeContextItem(string name, string selection, string defaultValue, string help)
		{
			Name = name;
			Selection = selection ?? "";
			DefaultValue = defaultValue;
			Help = help;
			string kind = Selection.Split(':')[0];
			switch (kind)
			{
				case "text": Type = ItemType.Text; break;
				case "textline": Type = ItemType.Textline; break;
				case "list": Type = ItemType.Listview; break;
				case "int": Type = ItemType.IntRange; break;
				case "float": Type = ItemType.FloatRange; break;
				default: Type = ItemType.Button; break;
			}
		}

		public static void Create(string name, string selection, string defaultValue, string help, out ControlTreeContextItem item)
		{
			item = new ControlTreeContextItem(name, selection, defaultValue, help);
		}

		public string Name { get; private set; }
		public string Selection { get; private set; }
		public string DefaultValue { get; private set; }
		public string Help { get; private set; }
		public ItemType Type { get; private set; }

		private string Spec
		{
			get
			{
				int colon = Selection.IndexOf(':');
				return colon < 0 ? "" : Selection.Substring(colon + 1);
			}
		}

		public void GetListSelection(out string[] entries, out string line)
		{
			line = Spec;
			entries = line.Split(',');
		}

		public void GetIntSelection(out long min, out long max, out long inc)
		{
			string[] parts = Spec.Split(',');
			min = long.Parse(parts[0], CultureInfo.InvariantCulture);
			max = long.Parse(parts[1], CultureInfo.InvariantCulture);
			inc = long.Parse(parts[2], CultureInfo.InvariantCulture);
		}

		public void GetFloatSelection(out double min, out double max, out double inc)
		{
			string[] parts = Spec.Split(',');
			min = double.Parse(parts[0], CultureInfo.InvariantCulture);
			max = double.Parse(parts[1], CultureInfo.InvariantCulture);
			inc = double.Parse(parts[2], CultureInfo.InvariantCulture);
		}
	}
}

namespace Brimerel.Prometheus.Cmd.Net.InstrumentControl
{
	public enum DataStatus
	{
		IsValid = 1,
		IsReadable = 2,
		ExistsButNotReadable = 3,
		ExistsButError = 4,
		OnlyExistsTemporary = 5,
	}
}

namespace Brimerel.Xcalibur.VI_1_0
{
	public enum DeviceStatus
	{
		Ready = 0,
		Error = 1,
	}
}

namespace Brimerel.Prometheus
{
	public static class Command
	{
		/// <summary>The current time in ticks.</summary>
		public static long GetNow()
		{
			return DateTime.UtcNow.Ticks;
		}
	}
}

namespace Brimerel.Prometheus.Cmd
{
	public static class ServiceCommand
	{
		/// <summary>The text encoding of the service's commands.</summary>
		public static System.Text.Encoding Encoding
		{
			get { return System.Text.Encoding.UTF8; }
		}
	}
}
