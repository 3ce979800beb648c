/*
 * Stand-in for the instrument software's named-value tables: the init string's constants, the
 * data headers of tune data, trailer and status log, and the scan's header values.
 * Init string: "Key=Value" lines; a later key replaces an earlier one.
 * Data header: "Name:type" lines with type int (4 bytes) or double (8 bytes); a record of that
 * header holds the items' values one after the other, little-endian, without gaps.
 * Header values: the public properties of the scan event, statistics and helper objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Brimerel.Prometheus.IoWrapper;

namespace Brimerel.Prometheus.FileIO.DataHeader
{
	/// <summary>A table of named values; the provider holds the values where the table holds only names.</summary>
	public abstract class Bunch
	{
		public abstract ICollection<string> ItemNames { get; }

		public abstract bool TryGetRawValue(string name, object provider, out object value);

		/// <summary>The raw value formatted with the invariant culture.</summary>
		public bool TryGetValue(string name, object provider, out string value)
		{
			object raw;
			bool found = TryGetRawValue(name, provider, out raw);
			value = found ? Convert.ToString(raw, CultureInfo.InvariantCulture) : null;
			return found;
		}
	}

	/// <summary>The init string's constants; their raw values are the texts.</summary>
	public class ConstantBunch : Bunch
	{
		private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

		public static void Scan(string initString, out ConstantBunch bunch)
		{
			bunch = new ConstantBunch();
			foreach (string line in initString.Split('\n'))
			{
				int equals = line.IndexOf('=');
				if (equals > 0)
					bunch.m_values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).TrimEnd('\r');
			}
		}

		public override ICollection<string> ItemNames
		{
			get { return m_values.Keys; }
		}

		public override bool TryGetRawValue(string name, object provider, out object value)
		{
			string text;
			bool found = m_values.TryGetValue(name, out text);
			value = text;
			return found;
		}
	}

	/// <summary>The items of a data header; a DataProvider holds one record of their values.</summary>
	public class DataItemBunch : Bunch
	{
		private readonly List<string> m_names = new List<string>();
		private readonly Dictionary<string, int> m_offsets = new Dictionary<string, int>();
		private readonly Dictionary<string, bool> m_isInt = new Dictionary<string, bool>();

		internal void Add(string name, bool isInt)
		{
			m_names.Add(name);
			m_offsets[name] = Size;
			m_isInt[name] = isInt;
			Size += isInt ? 4 : 8;
		}

		/// <summary>The byte size of a record.</summary>
		public int Size { get; private set; }

		public override ICollection<string> ItemNames
		{
			get { return m_names; }
		}

		public override bool TryGetRawValue(string name, object provider, out object value)
		{
			var data = provider as DataProvider;
			int offset;
			value = null;
			if (data == null || !m_offsets.TryGetValue(name, out offset))
				return false;
			value = m_isInt[name] ? (object)BitConverter.ToInt32(data.Data, offset) : BitConverter.ToDouble(data.Data, offset);
			return true;
		}

		/// <summary>A record of the values, one an item in header order.</summary>
		internal byte[] Encode(double[] values)
		{
			var stream = new MemoryStream();
			var writer = new BinaryWriter(stream);
			for (int i = 0; i < m_names.Count; i++)
				if (m_isInt[m_names[i]])
					writer.Write((int)values[i]);
				else
					writer.Write(values[i]);
			return stream.ToArray();
		}
	}

	public static class DataHeaderParser
	{
		public static void Scan(string header, out DataItemBunch bunch)
		{
			bunch = new DataItemBunch();
			foreach (string line in (header ?? "").Split('\n'))
			{
				string[] parts = line.Trim().Split(':');
				if (parts.Length == 2 && (parts[1] == "int" || parts[1] == "double"))
					bunch.Add(parts[0], parts[1] == "int");
				else if (parts[0].Length > 0)
					throw new FormatException("Bad data header line: " + line);
			}
		}
	}

	/// <summary>One record of a data header's values, copied out of the scan's memory.</summary>
	public class DataProvider
	{
		public DataProvider(IntPtr data, int size)
		{
			Data = new byte[size];
			if (size > 0)
				Marshal.Copy(data, Data, 0, size);
		}

		public DataProvider(DataProvider other)
		{
			Data = (byte[])other.Data.Clone();
		}

		internal byte[] Data { get; private set; }

		public int Size
		{
			get { return Data.Length; }
		}
	}

	/// <summary>The header values: every public property of the scan event, statistics and helper.</summary>
	public class ReflectionBunch : Bunch
	{
		private readonly Dictionary<string, PropertyInfo> m_properties = new Dictionary<string, PropertyInfo>();

		public ReflectionBunch()
		{
			foreach (var type in new[] { typeof(IwScanEventBuilder), typeof(IwScanStatistics), typeof(ScanHelper) })
				foreach (var property in type.GetProperties())
					m_properties[property.Name] = property;
		}

		public override ICollection<string> ItemNames
		{
			get { return m_properties.Keys; }
		}

		public override bool TryGetRawValue(string name, object provider, out object value)
		{
			var objects = provider as ReflectionProvider;
			PropertyInfo property;
			value = null;
			if (objects == null || !m_properties.TryGetValue(name, out property))
				return false;
			value = property.GetValue(Array.Find(objects.Objects, o => property.DeclaringType.IsInstanceOfType(o)), null);
			return true;
		}
	}

	/// <summary>The objects that hold one scan's header values.</summary>
	public class ReflectionProvider
	{
		public ReflectionProvider(IwScanEventBuilder eventBuilder, IwScanStatistics stats, ScanHelper helper)
		{
			Objects = new object[] { eventBuilder, stats, helper };
		}

		internal object[] Objects { get; private set; }
	}
}
