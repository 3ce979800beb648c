/*
 * Holds the ordered rows of one kind of mass table and exposes the table itself as a list of
 * ITableRow. Each incoming row goes through the subclass's Cast, so only compatible rows reach the
 * private list. The constructor indexes the column descriptions by name, by XML name and by field,
 * and collects the mandatory column names; rows use these indexes to resolve keys and to
 * serialize. Rows move to and from the method editor link through ImportFromMe and ExportToMe, and
 * DumpTransferXml writes them out as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Brimerel.Interfaces.InstrumentAccess_V1.Control.Methods;
using Brimerel.MethodEditor.Link.Data;
using Brimerel.MethodEditor.Link.Toolbox;
using Brimerel.Prometheus.Access.Control.InstrumentValues;
using Brimerel.Prometheus.Privileges;
using TableField = Brimerel.MethodEditor.Link.TableField;

namespace Brimerel.Prometheus.Access.Control.Methods
{
	///<summary>Storage for any mass table row entry.</summary>
	abstract class Table : ITable, IList<ITableRow>
	{
		/// <summary>
		/// One-entry caches for the last assembly denied extended rights and the last one granted
		/// them, so a repeated caller skips the validator; a new caller replaces only the entry for
		/// its own outcome.
		/// </summary>
		Assembly m_lastCallingAssemblyWithoutExtendedRights;
		Assembly m_lastCallingAssemblyWithExtendedRights;
		readonly List<TableRow> rows = new List<TableRow>();
		/// <summary>
		/// Maps a method-editor field to its column: ImportFromMe uses it to find the column for
		/// each incoming cell, and ExportToMe uses it to pick the field for each stored cell.
		/// </summary>
		readonly Dictionary<TableField, TableColumnDescription> fieldColumns = new Dictionary<TableField, TableColumnDescription>();

		internal abstract string TransferName { get; }

		/// <summary>
		/// Returns the row as this table's own row type, or null when it is incompatible; callers
		/// turn null into -1 or an ArgumentException.
		/// </summary>
		internal abstract TableRow Cast( ITableRow row );

		public abstract TableRow CreateRowInternal();

		internal Table(
			Dictionary<string, TableColumnDescription> columns,
			string xmlName,
			InstrumentValuesImpl instrumentValues
		)
		{
			Columns = columns;
			XmlColumns = new Dictionary<string, TableColumnDescription>( Columns.Count );
			Mandatory = new List<string>();
			// When two columns share an XML name or a field, the later one enumerated wins in
			// XmlColumns and fieldColumns, because indexer assignment overwrites.
			foreach ( var col in Columns.Values )
			{
				XmlColumns[col.XmlName] = col;
				if ( !col.Optional )
					Mandatory.Add( col.Name );
				fieldColumns[col.Field] = col;
			}
			XmlName = xmlName;
			ValueBox = instrumentValues;
		}

		internal string XmlName { get; private set; }

		internal List<string> Mandatory { get; private set; }

		internal Dictionary<string, TableColumnDescription> Columns { get; private set; }

		internal Dictionary<string, TableColumnDescription> XmlColumns { get; private set; }

		internal InstrumentValuesImpl ValueBox { get; private set; }

		internal Role Role
		{
			get { return ValueBox.Role; }
		}

		internal bool TestExtendedRights( Assembly callingAssembly, out string missingPrivilege )
		{
			// The denied slot is checked first, so an assembly cached as denied is refused without
			// asking the validator again.
			if ( ReferenceEquals( m_lastCallingAssemblyWithoutExtendedRights, callingAssembly ) )
			{
				missingPrivilege = Role.GetUiNameOf( Role.Set.Extended, CultureInfo.CurrentUICulture );
				return false;
			}
			if ( ReferenceEquals( m_lastCallingAssemblyWithExtendedRights, callingAssembly ) )
			{
				missingPrivilege = null;
				return true;
			}
			Role.Set granted;
			if ( !ValueBox.Validator.Verify( callingAssembly, out granted ) && ( granted & Role.Set.Extended ) == 0 && !Role.HasService )
			{
				m_lastCallingAssemblyWithoutExtendedRights = callingAssembly;
				missingPrivilege = Role.GetUiNameOf( Role.Set.Extended, CultureInfo.CurrentUICulture );
				return false;
			}
			m_lastCallingAssemblyWithExtendedRights = callingAssembly;
			missingPrivilege = null;
			return true;
		}

		internal void DumpTransferXml( StringBuilder sb )
		{
			// A newline goes before each row, so two rows give a leading newline plus one newline
			// between them, and an empty table writes nothing.
			foreach ( var row in rows )
			{
				sb.Append( '\n' );
				row.DumpTransferXml( sb );
			}
		}

		internal void ImportFromMe( Brimerel.MethodEditor.Link.ITable meTable )
		{
			// Appends to the existing rows without clearing them, so importing twice into one
			// table duplicates the content.
			foreach ( IRowData rowData in meTable.WholeContent )
			{
				var row = CreateRowInternal();
				row.ImportFromMe( rowData, fieldColumns );
				rows.Add( row );
			}
		}

		internal void ExportToMe( Brimerel.MethodEditor.Link.ITable meTable, IToolbox toolbox )
		{
			var content = new List<IRowData>();
			foreach ( var row in rows )
			{
				var rowData = toolbox.CreateRow();
				row.ExportToMe( rowData, fieldColumns, toolbox );
				content.Add( rowData );
			}
			// Assigning the whole list replaces the editor table's content, and a row with no
			// cells still contributes an empty row data entry.
			meTable.WholeContent = content;
		}

		///<summary>Information about columns contained in this type of mass table.</summary>
		///<remarks>Any single row may or may not contain data for the columns documented here.</remarks>
		public IList<ITableColumnDescription> ColumnInfo
		{
			get
			{
				// Returns a fresh copy, so a caller that edits the list does not change the
				// table's columns.
				return new List<ITableColumnDescription>( Columns.Values.Cast<ITableColumnDescription>() );
			}
		}

		///<summary>Creates a new row for the table.</summary>
		///<returns>The new row object.</returns>
		public ITableRow CreateRow()
		{
			return CreateRowInternal();
		}

		public IList<ITableRow> Rows
		{
			get { return this; }
		}

		public int IndexOf( ITableRow item )
		{
			// A row that Cast rejects yields -1 here, while Contains and Remove throw for it.
			var row = Cast( item );
			if ( row == null )
				return -1;
			return rows.IndexOf( row );
		}

		public void Insert( int index, ITableRow item )
		{
			if ( item == null )
				throw new ArgumentNullException( "item" );
			var row = Cast( item );
			if ( row == null )
				throw new ArgumentException( "The passed object is incompatible this table.", "item" );
			rows.Insert( index, row );
		}

		public void RemoveAt( int index )
		{
			rows.RemoveAt( index );
		}

		public ITableRow this[int index]
		{
			get
			{
				return rows[index];
			}
			set
			{
				if ( value == null )
					throw new ArgumentNullException( "indexer value" );
				var row = Cast( value );
				if ( row == null )
					throw new ArgumentException( "The passed object is incompatible this table.", "indexer value" );
				rows[index] = row;
			}
		}

		public void Add( ITableRow item )
		{
			if ( item == null )
				throw new ArgumentNullException( "item" );
			var row = Cast( item );
			if ( row == null )
				throw new ArgumentException( "The passed object is incompatible this table.", "item" );
			rows.Add( row );
		}

		public void Clear()
		{
			rows.Clear();
		}

		/// <summary>
		/// A null item gives false, but a non-null incompatible row throws an ArgumentException.
		/// </summary>
		public bool Contains( ITableRow item )
		{
			if ( item == null )
				return false;
			var row = Cast( item );
			if ( row == null )
				throw new ArgumentException( "The passed object is incompatible this table.", "item" );
			return rows.Contains( row );
		}

		public void CopyTo( ITableRow[] array, int arrayIndex )
		{
			foreach ( var row in rows )
				array[arrayIndex++] = row;
		}

		public int Count
		{
			get { return rows.Count; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public bool Remove( ITableRow item )
		{
			if ( item == null )
				return false;
			var row = Cast( item );
			if ( row == null )
				throw new ArgumentException( "The passed object is incompatible this table.", "item" );
			return rows.Remove( row );
		}

		public IEnumerator<ITableRow> GetEnumerator()
		{
			return rows.Cast<ITableRow>().GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
