/*
 * Stand-in for the instrument software's method editor: it holds one method, loaded from the
 * method's XML and retrieved into it, or the instrument's default method when given none (an
 * empty inclusion and an empty exclusion table, each with the index 1, and the global values
 * RunTime and PeakWidth at their defaults). Global values are attributes of the root element.
 * Modified and the change records come from comparing the method with the one last retrieved
 * as stored; a value outside its range is a warning, a table row without a mandatory cell an error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Brimerel.MethodEditor.Generic;
using Brimerel.MethodEditor.Link;
using Brimerel.MethodEditor.Link.Data;
using Brimerel.MethodEditor.Link.Toolbox;
using Brimerel.Prometheus.Manager.Client;

namespace Brimerel.MethodEditor.Generic
{
	/// <summary>A method's global values and tables; the values are also the method's toolbox.</summary>
	public class InstrumentValues : IToolbox
	{
		internal static readonly ValueInfo[] Infos =
		{
			new ValueInfo("RunTime", "Run time [min]", 0.1, 1000, 10, 2, "How long the method runs."),
			new ValueInfo("PeakWidth", "Peak width [s]", 1, 60, 15, 1, "The expected chromatographic peak width."),
		};

		private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

		internal InstrumentValues(XmlElement root)
		{
			foreach (var info in Infos)
				m_values[info.Name] = root.HasAttribute(info.Name) ? info.XmlConverter.ConvertFromInvariantString(root.GetAttribute(info.Name)) : info.DefaultValue;
			Tables = new List<MassTable>();
			foreach (XmlElement masses in root.SelectNodes("InclusionTable/Masses"))
				Tables.Add(new InclusionMassTable(masses, this));
			foreach (XmlElement masses in root.SelectNodes("ExclusionTable/Masses"))
				Tables.Add(new ExclusionMassTable(masses, this));
		}

		internal List<MassTable> Tables { get; private set; }

		internal object this[string name]
		{
			get { return m_values[name]; }
		}

		public IToolbox Toolbox
		{
			get { return this; }
		}

		public MethodTree GetMethod()
		{
			return new MethodTree(Tables);
		}

		public IRowData CreateRow()
		{
			return new RowData();
		}

		public CellData CreateCell(IColumnInfo column, string xmlText, object data)
		{
			return new CellData(data ?? column.XmlConverter.ConvertFromInvariantString(xmlText));
		}

		public string[] GetGlobalValueNames()
		{
			return Array.ConvertAll(Infos, info => info.Name);
		}

		public string GetGlobalValueName(string name, CultureInfo culture)
		{
			return Info(name).Header;
		}

		public string GetGlobalValueHelp(string name, CultureInfo culture)
		{
			return Info(name).GetHelp(culture, true);
		}

		public object GetGlobalValue(string name, out TypeConverter converter)
		{
			converter = Info(name).GuiConverter;
			return m_values[name];
		}

		/// <summary>Sets the value from a number, or from its GUI text.</summary>
		public void SetGlobalValue(string name, object value)
		{
			var info = Info(name);
			var text = value as string;
			m_values[name] = text != null ? info.GuiConverter.ConvertFromInvariantString(text) : Convert.ToDouble(value, CultureInfo.InvariantCulture);
		}

		internal void WriteTo(XmlElement root)
		{
			foreach (var info in Infos)
				root.SetAttribute(info.Name, info.XmlConverter.ConvertToInvariantString(m_values[info.Name]));
			foreach (var table in Tables)
			{
				var old = root[table.XmlTableType];
				if (old != null)
					root.RemoveChild(old);
			}
			foreach (var table in Tables)
				table.WriteTo(root[table.XmlTableType] ?? (XmlElement)root.AppendChild(root.OwnerDocument.CreateElement(table.XmlTableType)));
		}

		private static ValueInfo Info(string name)
		{
			foreach (var info in Infos)
				if (info.Name == name)
					return info;
			throw new ArgumentException("The method has no global value " + name + ".", "name");
		}
	}
}

namespace Brimerel.Prometheus.Manager.Com
{
	public class MethodEditorImplementationV1_1 : IDisposable
	{
		private const string DefaultMethod = "<InstrumentSetupMethod><InclusionTable><Masses id=\"1\" /></InclusionTable><ExclusionTable><Masses id=\"1\" /></ExclusionTable></InstrumentSetupMethod>";
		private readonly string m_content;
		private XmlDocument m_document;
		private InstrumentValues m_stored;

		public MethodEditorImplementationV1_1(int instrumentId, InstrumentSettings settings, string methodContent)
		{
			m_content = methodContent ?? DefaultMethod;
		}

		public InstrumentValues InstrumentValues { get; private set; }

		public void Instantiate()
		{
			m_document = new XmlDocument();
			m_document.LoadXml(m_content);
			InstrumentValues = new InstrumentValues(m_document.DocumentElement);
			m_stored = new InstrumentValues(m_document.DocumentElement);
		}

		/// <summary>The table of the type (ITableInclusion or ITableExclusion) with the index; null if there is none.</summary>
		public ITable GetTable(Type tableType, int index)
		{
			foreach (var table in InstrumentValues.Tables)
				if (tableType.IsInstanceOfType(table) && table.Index == index)
					return table;
			return null;
		}

		public string Retrieve()
		{
			return Retrieve(true, true);
		}

		/// <summary>The method's XML; accept takes it as stored, so that it is no longer modified.</summary>
		public string Retrieve(bool accept, bool indent)
		{
			var document = (XmlDocument)m_document.Clone();
			InstrumentValues.WriteTo(document.DocumentElement);
			if (accept)
				m_stored = new InstrumentValues(document.DocumentElement);
			if (!indent)
				return document.OuterXml;
			var text = new StringWriter(CultureInfo.InvariantCulture);
			using (var writer = new XmlTextWriter(text) { Formatting = Formatting.Indented })
				document.WriteTo(writer);
			return text.ToString();
		}

		/// <summary>The method as text: its global values, then each table's rows.</summary>
		public string RetrieveAsText(CultureInfo culture)
		{
			var text = new StringBuilder();
			foreach (var info in InstrumentValues.Infos)
				text.AppendLine(info.Header + ": " + info.GuiConverter.ConvertToString(null, culture, InstrumentValues[info.Name]));
			foreach (var table in InstrumentValues.Tables)
			{
				text.AppendLine(table.Name);
				foreach (var row in table.WholeContent)
					text.AppendLine("  " + table.RowText(row, culture));
			}
			return text.ToString();
		}

		/// <summary>The changes since the method was last stored, a row each: cause, item, old value, new value, row.</summary>
		public void ProduceDifferences(out string[,] records, bool accept)
		{
			var changes = GetDifferences(Cfr21Entry.Type.Change);
			records = new string[changes.Count, 5];
			for (var i = 0; i < changes.Count; i++)
			{
				var row = changes[i].NewRow ?? changes[i].OldRow;
				records[i, 0] = changes[i].Cause;
				records[i, 1] = changes[i].ItemNameGui;
				records[i, 2] = changes[i].OldValue;
				records[i, 3] = changes[i].NewValue;
				records[i, 4] = row.HasValue ? row.Value.ToString(CultureInfo.InvariantCulture) : null;
			}
			if (accept)
				Retrieve(true, false);
		}

		public IList<Cfr21Entry> GetDifferences(Cfr21Entry.Type type)
		{
			return Entries().FindAll(entry => entry.Kind == type);
		}

		public bool IsModified()
		{
			return GetDifferences(Cfr21Entry.Type.Change).Count != 0;
		}

		public void Dispose()
		{
			InstrumentValues = null;
			m_stored = null;
		}

		private List<Cfr21Entry> Entries()
		{
			var entries = new List<Cfr21Entry>();
			foreach (var info in InstrumentValues.Infos)
			{
				var value = InstrumentValues[info.Name];
				var text = info.GuiConverter.ConvertToInvariantString(value);
				if (!value.Equals(m_stored[info.Name]))
					entries.Add(new Cfr21Entry(Cfr21Entry.Type.Change, "Changed", info.Header, info.GuiConverter.ConvertToInvariantString(m_stored[info.Name]), text, null, null));
				if (!info.InRange(value))
					entries.Add(new Cfr21Entry(Cfr21Entry.Type.Warning, "Out of range", info.Header, null, text, null, null));
			}
			// both methods come from the same XML, so their tables are in the same order
			for (var t = 0; t < InstrumentValues.Tables.Count; t++)
			{
				var table = InstrumentValues.Tables[t];
				var rows = table.WholeContent;
				var storedRows = m_stored.Tables[t].WholeContent;
				for (var i = 0; i < Math.Max(rows.Count, storedRows.Count); i++)
				{
					var was = i < storedRows.Count ? table.RowText(storedRows[i], null) : null;
					var now = i < rows.Count ? table.RowText(rows[i], null) : null;
					if (was != now)
						entries.Add(new Cfr21Entry(Cfr21Entry.Type.Change, was == null ? "Row added" : now == null ? "Row removed" : "Row changed",
							table.Name, was, now, now == null ? i + 1 : (int?)null, now == null ? (int?)null : i + 1));
					if (now != null)
						foreach (var column in table.Columns)
						{
							CellData cell;
							if (!rows[i].ColumnData.TryGetValue(column.Field, out cell))
							{
								if (!column.Optional)
									entries.Add(new Cfr21Entry(Cfr21Entry.Type.Error, "Missing", table.Name + " " + column.Header, null, null, null, i + 1));
							}
							else if (!column.InRange(cell.Data))
								entries.Add(new Cfr21Entry(Cfr21Entry.Type.Warning, "Out of range", table.Name + " " + column.Header, null,
									column.GuiConverter.ConvertToInvariantString(cell.Data), null, i + 1));
						}
				}
			}
			return entries;
		}
	}
}
