/*
 * Keeps one cell value in up to three forms, GUI text, XML text and data object, each with its own
 * validity flag, and converts between them lazily through the column's converters. A setter marks
 * the other two forms stale only when its value actually changes. A getter rebuilds its form from
 * Data, and Data is rebuilt from the XML text first, then from the GUI text.
 */
using System;

namespace Brimerel.Prometheus.Access.Control.Methods
{
	/// <summary>
	/// This class saves data to a table cell for later access.
	/// It supports conversions between various data types.
	/// </summary>
	class TableCell
	{
		bool m_guiValid, m_xmlValid, m_dataValid;
		string m_guiText, m_xmlText;
		object m_data;

		internal TableCell( TableColumnDescription column )
		{
			Column = column;
		}

		internal TableColumnDescription Column { get; private set; }

		internal string GuiText
		{
			get
			{
				if ( !m_guiValid )
				{
					if ( Column == null )
						throw new InvalidOperationException( "Cell type is unknown." );
					m_guiText = Column.GuiConverter.ConvertToInvariantString( Data );
					m_guiValid = true;
				}
				return m_guiText;
			}
			set
			{
				// Setting the same text again keeps the other forms valid, so no reconversion is
				// triggered.
				var modified = !m_guiValid || value != m_guiText;
				m_guiText = value;
				m_guiValid = true;
				if ( modified )
				{
					m_dataValid = false;
					m_xmlValid = false;
				}
			}
		}

		internal string XmlText
		{
			get
			{
				if ( !m_xmlValid )
				{
					if ( Column == null )
						throw new InvalidOperationException( "Cell type is unknown." );
					m_xmlText = Column.XmlConverter.ConvertToInvariantString( Data );
					m_xmlValid = true;
				}
				return m_xmlText;
			}
			set
			{
				var modified = !m_xmlValid || value != m_xmlText;
				m_xmlText = value;
				m_xmlValid = true;
				if ( modified )
				{
					m_guiValid = false;
					m_dataValid = false;
				}
			}
		}

		internal object Data
		{
			get
			{
				if ( !m_dataValid )
				{
					// XML text is preferred; for example, after XmlText = "a", reading GuiText
					// parses "a" with XmlConverter and formats the result with GuiConverter.
					if ( m_xmlValid )
					{
						if ( Column == null )
							throw new InvalidOperationException( "Cell type is unknown." );
						m_data = Column.XmlConverter.ConvertFromInvariantString( m_xmlText );
						m_dataValid = true;
					}
					else
						if ( m_guiValid )
						{
							if ( Column == null )
								throw new InvalidOperationException( "Cell type is unknown." );
							m_data = Column.GuiConverter.ConvertFromInvariantString( m_guiText );
							m_dataValid = true;
						}
						else
							throw new InvalidOperationException( "Cell value not assigned." );
				}
				return m_data;
			}
			set
			{
				// Uses Equals on the new value; a null new value counts as unchanged only when the
				// stored data is also null.
				var modified = !m_dataValid || ( value == null ? m_data != null : !value.Equals( m_data ) );
				m_data = value;
				m_dataValid = true;
				if ( modified )
				{
					m_guiValid = false;
					m_xmlValid = false;
				}
			}
		}
	}
}
