/*
 * Stand-in for the instrument software's method editor link: a method's mass tables, their
 * columns and rows, and the records of a method's changes. A table is the rows of one
 * <Masses id="index"> element in the element named by its XmlTableType ("InclusionTable" or
 * "ExclusionTable"); a row is <row><{column's XML element}>text</...>...</row>. Every column and
 * global value is a number with a range; its GUI converter writes the column's decimals, its XML
 * converter full precision.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using Brimerel.MethodEditor.Link.Data;
using Brimerel.MethodEditor.Link.Toolbox;

namespace Brimerel.MethodEditor.Link
{
	public enum TableField
	{
		Mass,
		Charge,
		StartTime,
	}

	public enum TableColumnText
	{
		Header,
		XmlElement,
	}

	public interface ITable
	{
		IEnumerable<IColumnInfo> GetInfo();
		IList<IRowData> WholeContent { get; set; }
	}

	public interface ITableInclusion : ITable
	{
	}

	public interface ITableExclusion : ITable
	{
	}

	/// <summary>A mass table of a method, read from its Masses element.</summary>
	internal abstract class MassTable : ITable
	{
		protected static readonly ColumnInfo Mass = new ColumnInfo(TableField.Mass, "Mass [m/z]", "Mass", false, 50, 6000, 100, 4, "The mass of the ion.");
		private List<IRowData> m_rows = new List<IRowData>();

		protected MassTable(string xmlTableType, ColumnInfo[] columns, XmlElement masses, IToolbox toolbox)
		{
			XmlTableType = xmlTableType;
			Columns = columns;
			Index = int.Parse(masses.GetAttribute("id"), CultureInfo.InvariantCulture);
			foreach (XmlElement row in masses.SelectNodes("row"))
			{
				var data = toolbox.CreateRow();
				foreach (var column in columns)
				{
					var cell = row[column.Name];
					if (cell != null)
						data.ColumnData[column.Field] = toolbox.CreateCell(column, cell.InnerText, null);
				}
				m_rows.Add(data);
			}
		}

		/// <summary>The element that holds the tables of this type.</summary>
		internal string XmlTableType { get; private set; }

		internal int Index { get; private set; }

		internal ColumnInfo[] Columns { get; private set; }

		internal string Name
		{
			get { return XmlTableType + " " + Index.ToString(CultureInfo.InvariantCulture); }
		}

		public IEnumerable<IColumnInfo> GetInfo()
		{
			return Columns;
		}

		public IList<IRowData> WholeContent
		{
			get { return m_rows; }
			set { m_rows = new List<IRowData>(value); }
		}

		/// <summary>The row's cells as XML text (culture null) or as GUI text.</summary>
		internal string RowText(IRowData row, CultureInfo culture)
		{
			var cells = new List<string>();
			foreach (var column in Columns)
			{
				CellData cell;
				if (row.ColumnData.TryGetValue(column.Field, out cell))
					cells.Add(culture == null
						? column.Name + "=" + column.XmlConverter.ConvertToInvariantString(cell.Data)
						: column.Header + "=" + column.GuiConverter.ConvertToString(null, culture, cell.Data));
			}
			return string.Join("; ", cells);
		}

		internal void WriteTo(XmlElement parent)
		{
			var document = parent.OwnerDocument;
			var masses = (XmlElement)parent.AppendChild(document.CreateElement("Masses"));
			masses.SetAttribute("id", Index.ToString(CultureInfo.InvariantCulture));
			foreach (var data in m_rows)
			{
				var row = masses.AppendChild(document.CreateElement("row"));
				foreach (var column in Columns)
				{
					CellData cell;
					if (data.ColumnData.TryGetValue(column.Field, out cell))
						row.AppendChild(document.CreateElement(column.Name)).InnerText = column.XmlConverter.ConvertToInvariantString(cell.Data);
				}
			}
		}
	}

	internal class InclusionMassTable : MassTable, ITableInclusion
	{
		private static readonly ColumnInfo[] s_columns =
		{
			Mass,
			new ColumnInfo(TableField.Charge, "z", "Charge", true, 1, 10, 1, 0, "The charge state of the ion."),
		};

		internal InclusionMassTable(XmlElement masses, IToolbox toolbox)
			: base("InclusionTable", s_columns, masses, toolbox)
		{
		}
	}

	internal class ExclusionMassTable : MassTable, ITableExclusion
	{
		private static readonly ColumnInfo[] s_columns =
		{
			Mass,
			new ColumnInfo(TableField.StartTime, "Start [min]", "StartTime", true, 0, 15000, 0, 2, "When the exclusion starts."),
		};

		internal ExclusionMassTable(XmlElement masses, IToolbox toolbox)
			: base("ExclusionTable", s_columns, masses, toolbox)
		{
		}
	}
}

namespace Brimerel.MethodEditor.Link.Data
{
	public interface IColumnInfo
	{
		TableField Field { get; }
		TypeConverter GuiConverter { get; }
		TypeConverter XmlConverter { get; }
		bool Optional { get; }
		string Selection { get; }
		object DefaultValue { get; }
		string GetTableColumnText(CultureInfo culture, TableColumnText text);
		string[] GetAcceptedHeaderNames(CultureInfo culture);
		string GetHelp(CultureInfo culture, bool withRange);
	}

	public interface IRowData
	{
		IDictionary<TableField, CellData> ColumnData { get; }
	}

	public class CellData
	{
		internal CellData(object data)
		{
			Data = data;
		}

		public object Data { get; private set; }
	}

	internal class RowData : IRowData
	{
		private readonly Dictionary<TableField, CellData> m_cells = new Dictionary<TableField, CellData>();

		public IDictionary<TableField, CellData> ColumnData
		{
			get { return m_cells; }
		}
	}

	/// <summary>A change of a method, or a warning or error about it.</summary>
	public class Cfr21Entry
	{
		public enum Type
		{
			Change,
			Warning,
			Error,
		}

		internal Cfr21Entry(Type kind, string cause, string item, string oldValue, string newValue, int? oldRow, int? newRow)
		{
			Kind = kind;
			Cause = cause;
			ItemNameGui = item;
			OldValue = oldValue;
			NewValue = newValue;
			OldRow = oldRow;
			NewRow = newRow;
		}

		public Type Kind { get; private set; }
		public string Cause { get; private set; }
		public string ItemNameGui { get; private set; }
		public string OldValue { get; private set; }
		public string NewValue { get; private set; }
		public int? OldRow { get; private set; }
		public int? NewRow { get; private set; }
	}

	/// <summary>A global value's names (XML and GUI), range, default, help and converters.</summary>
	internal class ValueInfo
	{
		private readonly double m_min;
		private readonly double m_max;
		private readonly int m_decimals;
		private readonly string m_help;

		internal ValueInfo(string name, string header, double min, double max, double defaultValue, int decimals, string help)
		{
			Name = name;
			Header = header;
			m_min = min;
			m_max = max;
			DefaultValue = defaultValue;
			m_decimals = decimals;
			m_help = help;
			GuiConverter = new NumberConverter("F" + decimals.ToString(CultureInfo.InvariantCulture));
			XmlConverter = new NumberConverter("R");
		}

		internal string Name { get; private set; }
		internal string Header { get; private set; }
		public object DefaultValue { get; private set; }
		public TypeConverter GuiConverter { get; private set; }
		public TypeConverter XmlConverter { get; private set; }

		public string Selection
		{
			get { return string.Format(CultureInfo.InvariantCulture, "float:{0},{1},{2}", m_min, m_max, Math.Pow(10, -m_decimals)); }
		}

		public string GetHelp(CultureInfo culture, bool withRange)
		{
			return withRange ? string.Format(culture, "{0} ({1} to {2})", m_help, m_min, m_max) : m_help;
		}

		internal bool InRange(object data)
		{
			var value = (double)data;
			return value >= m_min && value <= m_max;
		}
	}

	/// <summary>A table column: a value with the field it fills and whether a row must have it.</summary>
	internal class ColumnInfo : ValueInfo, IColumnInfo
	{
		internal ColumnInfo(TableField field, string header, string xmlElement, bool optional, double min, double max, double defaultValue, int decimals, string help)
			: base(xmlElement, header, min, max, defaultValue, decimals, help)
		{
			Field = field;
			Optional = optional;
		}

		public TableField Field { get; private set; }
		public bool Optional { get; private set; }

		public string GetTableColumnText(CultureInfo culture, TableColumnText text)
		{
			return text == TableColumnText.Header ? Header : Name;
		}

		public string[] GetAcceptedHeaderNames(CultureInfo culture)
		{
			return new[] { Header, Name };
		}
	}

	/// <summary>Converts between a double and its text in a number format.</summary>
	internal class NumberConverter : TypeConverter
	{
		private readonly string m_format;

		internal NumberConverter(string format)
		{
			m_format = format;
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			return double.Parse((string)value, NumberStyles.Float, culture);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			return Convert.ToDouble(value, culture).ToString(m_format, culture);
		}
	}
}

namespace Brimerel.MethodEditor.Link.Toolbox
{
	public interface IToolbox
	{
		MethodTree GetMethod();
		IRowData CreateRow();

		/// <summary>A cell holding the data, or else the column's value read from its XML text.</summary>
		CellData CreateCell(IColumnInfo column, string xmlText, object data);
	}

	/// <summary>A method's parts; its leaves are the method's tables.</summary>
	public class MethodTree
	{
		internal MethodTree(IEnumerable<ITable> leaves)
		{
			Leaves = leaves;
		}

		public IEnumerable<ITable> Leaves { get; private set; }
	}
}
