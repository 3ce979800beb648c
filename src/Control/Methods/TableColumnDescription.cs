/*
 * Wraps a column info object from the method editor link, exposing its field, converters, header
 * text and help in the invariant culture, and caches the name and the help text. Revalidate and
 * FromXml run a text value through the column's converters and return any exception instead of
 * throwing. On success, they rewrite the text in its GUI form.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Brimerel.Interfaces.InstrumentAccess_V1.Control;
using Brimerel.Interfaces.InstrumentAccess_V1.Control.Methods;
using Brimerel.MethodEditor.Link.Data;
using TableColumnText = Brimerel.MethodEditor.Link.TableColumnText;
using TableField = Brimerel.MethodEditor.Link.TableField;

namespace Brimerel.Prometheus.Access.Control.Methods
{
	/// <summary>
	/// This class describes a single mass table column in an instrument independent way.
	/// </summary>
	class TableColumnDescription : ITableColumnDescription, IParameterDescription
	{
		readonly IColumnInfo m_columnInfo;

		string m_name;
		string m_help;
		string m_defaultValue;
		bool m_defaultValueComputed;

		internal TableColumnDescription( IColumnInfo columnInfo )
		{
			m_columnInfo = columnInfo;
		}

		internal TableField Field { get { return m_columnInfo.Field; } }

		internal TypeConverter GuiConverter { get { return m_columnInfo.GuiConverter; } }

		internal TypeConverter XmlConverter { get { return m_columnInfo.XmlConverter; } }

		internal string XmlName
		{
			get { return m_columnInfo.GetTableColumnText( CultureInfo.InvariantCulture, TableColumnText.XmlElement ); }
		}

		public bool Optional
		{
			get { return m_columnInfo.Optional; }
		}

		public string[] AcceptedHeaderNames
		{
			get { return m_columnInfo.GetAcceptedHeaderNames( CultureInfo.InvariantCulture ); }
		}

		public string Name
		{
			get
			{
				// Cached after the first lookup; a null header text is looked up again on every
				// call.
				if ( m_name == null )
					m_name = m_columnInfo.GetTableColumnText( CultureInfo.InvariantCulture, TableColumnText.Header );
				return m_name;
			}
		}

		public string Selection
		{
			get { return m_columnInfo.Selection; }
		}

		public string DefaultValue
		{
			get
			{
				if ( !m_defaultValueComputed )
					m_defaultValue = m_columnInfo.GuiConverter.ConvertToInvariantString( m_columnInfo.DefaultValue );
				return m_defaultValue;
			}
		}

		public string Help
		{
			get
			{
				// Null help is stored as an empty string, so the lookup runs only once.
				if ( m_help == null )
					return m_help = m_columnInfo.GetHelp( CultureInfo.InvariantCulture, true ) ?? "";
				return m_help;
			}
		}

		/// <summary>
		/// Normalizes GUI text by parsing and then reformatting it; on failure, content keeps its
		/// input value and the exception is returned.
		/// </summary>
		internal Exception Revalidate( ref string content )
		{
			try
			{
				var data = GuiConverter.ConvertFromInvariantString( content );
				content = GuiConverter.ConvertToInvariantString( data );
			}
			catch ( Exception ex )
			{
				return ex;
			}
			return null;
		}

		internal Exception FromXml( ref string content )
		{
			try
			{
				var data = XmlConverter.ConvertFromInvariantString( content );
				// Parses with the XML converter but formats with the GUI converter, so content
				// goes in as XML text and comes out as GUI text.
				content = GuiConverter.ConvertToInvariantString( data );
			}
			catch ( Exception ex )
			{
				return ex;
			}
			return null;
		}
	}
}
