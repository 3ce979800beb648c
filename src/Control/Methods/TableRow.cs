using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Security.AccessControl;
using System.Text;
using System.Xml;
using Brimerel.Interfaces.ExactiveAccess_V1.Control.Methods;
using Brimerel.Interfaces.InstrumentAccess_V1.Control.Methods;
using Brimerel.MethodEditor.Link.Data;
using Brimerel.MethodEditor.Link.Toolbox;
using TableField = Brimerel.MethodEditor.Link.TableField;

namespace Brimerel.Prometheus.Access.Control.Methods
{
	#pragma warning disable 0659, 0661

	///<summary>A row in a <see cref="Table"/>.</summary>
	///<remarks>Equality and GetHashCode are intentionally not overridden.</remarks>
	abstract class TableRow : ITableRow, IExactiveTableRow, IDictionary<string, string>
	{
		readonly Table table;
		readonly Dictionary<string, TableCell> dataStore = new Dictionary<string, TableCell>( 17 );

		///<summary>Creates a table row within a given table.</summary>
		///<param name="table">The table to be added in.</param>
		internal TableRow( Table table )
		{
			this.table = table;
		}

		internal void ReadFrom( XmlNode sourceMass )
		{
			foreach ( XmlNode node in sourceMass )
				SetXmlColumnValueInternal( node.Name, node.InnerText );
		}

		///<summary>Enables programmatic access to column values.</summary>
		///<remarks>Setting and getting values using the indexer requires and uses human-readable values; but e.g. AddColumn allows
		///definition of named columns that will not conflict with any existing column.</remarks>
		public IDictionary<string, string> ColumnValues
		{
			get
			{
				return this;
			}
		}

		public void SetXmlColumnValueInternal( string key, string value )
		{
			TableCell cell;
			var added = false;
			// complete key name if equal to any defined name
			if ( !dataStore.TryGetValue( key, out cell ) )
			{
				added = true;
				TableColumnDescription col;
				if ( !table.Columns.TryGetValue( key, out col ) )
					if ( !table.XmlColumns.TryGetValue( key, out col ) )
						col = null;
					else
					{
						key = col.Name;
						if ( dataStore.TryGetValue( key, out cell ) )
						{
							// overwrite value; no need to change key
							added = false;
						}
					}
				if ( added )
				{
					cell = new TableCell( col );
					dataStore.Add( key, cell );
				}
			}
			cell.XmlText = value;
		}

		///<summary>Overwrites all column data with the data stored in the row constant.</summary>
		///<param name="rowData">The METoolkit row data.</param>
		///<param name="columns">The known columns.</param>
		internal void ImportFromMe( IRowData rowData, Dictionary<TableField, TableColumnDescription> columns )
		{
			foreach ( var cell in rowData.ColumnData )
			{
				var col = columns[cell.Key];
				var newCell = new TableCell( col );
				newCell.Data = cell.Value.Data;
				dataStore.Add( col.Name, newCell );
			}
		}

		///<summary>Overwrites all column data with the data stored in the row constant.</summary>
		///<param name="rowData">The METoolkit row data.</param>
		///<param name="columns">The known columns.</param>
		///<param name="toolbox">The METoolkit toolbox.</param>
		internal void ExportToMe( IRowData rowData, Dictionary<TableField, TableColumnDescription> columns, IToolbox toolbox )
		{
			foreach ( var col in columns )
			{
				TableCell cell;
				if ( dataStore.TryGetValue( col.Value.Name, out cell ) )
				{
					var data = toolbox.CreateCell( null, null, cell.Data );
					rowData.ColumnData[col.Key] = data;
				}
			}
		}

		public void SetXmlColumnValue( string key, string value )
		{
			string missingPrivilege;
			if ( !table.TestExtendedRights( Assembly.GetCallingAssembly(), out missingPrivilege ) )
				throw new PrivilegeNotHeldException( missingPrivilege );
			SetXmlColumnValueInternal( key, value );
		}

		public bool GetXmlColumnValue( string key, out string value )
		{
			TableCell cell;
			if ( dataStore.TryGetValue( key, out cell ) )
			{
				value = cell.XmlText;
				return true;
			}
			value = null;
			return false;
		}

		internal void DumpTransferXml( StringBuilder sb )
		{
			foreach ( var name in table.Mandatory )
				if ( !ContainsKey( name ) )
					throw new InvalidOperationException( "Cell \"" + name + "\" is missing in a row." );
			var start = sb.Length;
			foreach ( var entry in dataStore )
			{
				if ( sb.Length != start )
					sb.Append( ';' );
				if ( entry.Value.Column != null )
					sb.Append( entry.Value.Column.XmlName );
				else
					sb.Append( entry.Key );
				sb.Append( '=' );
				sb.Append( entry.Value.XmlText );
			}
		}

		///<summary>Returns a string representation of the object.</summary>
		public override string ToString()
		{
			var sb = new StringBuilder( 128 );
			foreach ( var col in dataStore )
			{
				if ( sb.Length != 0 )
					sb.Append( ';' );
				sb.Append( col.Key );
				sb.Append( '=' );
				if ( col.Value.Column != null )
					sb.Append( col.Value.GuiText );
				else
					sb.Append( col.Value.XmlText );
			}
			return sb.ToString();
		}

		///<summary>Adds an element with the specified key and value to the <see cref="InclusionTableRow"/>.</summary>
		///<param name="key">The key of the element to add.</param>
		///<param name="value">The value of the element to add.</param>
		///<exception cref="ArgumentNullException"><paramref name="key"/> is a <see langword="null"/> reference.</exception>
		///<exception cref="ArgumentException">There is already an element with the same key exists in the <see cref="InclusionTableRow"/>.</exception>
		public void Add( string key, string value )
		{
			if ( key == null )
				throw new ArgumentNullException( "key" );
			if ( dataStore.ContainsKey( key ) )
				throw new ArgumentException( "An element with the same key already exists in ColumnValues.", "key" );
			this[key] = value;
		}

		///<summary>Determines whether the <see cref="InclusionTableRow"/> contains an element with the specified key.</summary>
		///<param name="key">The key to locate in the <see cref="InclusionTableRow"/>.</param>
		///<returns>
		///<see langword="true"/> if the <see cref="InclusionTableRow"/> contains an element with the key; otherwise, <see langword="false"/>.
		///</returns>
		///<exception cref="ArgumentNullException"><paramref name="key"/> is a <see langword="null"/> reference.</exception>
		public bool ContainsKey( string key )
		{
			return dataStore.ContainsKey( key );
		}

		///<summary>Gets the keys used in this row.</summary>
		public ICollection<string> Keys
		{
			get
			{
				return dataStore.Keys;
			}
		}

		///<summary>Removes the element with the specified key from the <see cref="InclusionTableRow"/>.</summary>
		///<param name="key">The key of the element to remove.</param>
		///<returns><see langword="true"/> if the element is successfully removed; otherwise, <see langword="false"/>.
		///This method also returns <see langword="false"/> if key was not found in the original <see cref="InclusionTableRow"/>.</returns>
		///<exception cref="ArgumentNullException"><paramref name="key"/> is a <see langword="null"/> reference.</exception>
		///<remarks>The value usually isn't consumed from the table; instead, it is reset to the default value.
		///Default values cannot be removed.</remarks>
		public bool Remove( string key )
		{
			if ( dataStore.Remove( key ) )
				return true;
			return false;
		}

		///<summary>Gets the value associated with the specified key.</summary>
		///<param name="key">The key of the value to get.</param>
		///<param name="value">When this method returns, the value associated with the specified key,
		///if the key is found; otherwise, the default value for the type of the <paramref name="value"/> parameter.
		///This parameter is passed uninitialized.</param>
		///<returns><see langword="true"/> if the <see cref="InclusionTableRow"/> contains an element with the specified key;
		///otherwise, <see langword="false"/>.</returns>
		///<exception cref="ArgumentNullException"><paramref name="key"/> is a <see langword="null"/> reference.</exception>
		public bool TryGetValue( string key, out string value )
		{
			TableCell cell;
			if ( !dataStore.TryGetValue( key, out cell ) )
			{
				value = null;
				return false;
			}
			if ( cell.Column == null )
			{
				value = null;
				return false;
			}
			value = this[key];
			return true;
		}

		///<summary>Gets the values used in this row.</summary>
		public ICollection<string> Values
		{
			get
			{
				var list = new List<string>( dataStore.Count );
				foreach ( var d in dataStore.Values )
					if ( d.Column != null )
						list.Add( d.GuiText );
				return list;
			}
		}

		///<summary>Gets or sets the value associated with the specified key.</summary>
		///<param name="key">The key of the value to get or set.</param>
		///<returns>The value of the element with the specified key.</returns>
		///<exception cref="ArgumentNullException"><paramref name="key"/> is a <see langword="null"/> reference.</exception>
		///<exception cref="InvalidOperationException">The key does not belong to a known column.</exception>
		///<exception cref="ArgumentException"><paramref name="value"/> doesn't represent an entity of the type known for the given key.</exception>
		public string this[string key]
		{
			get
			{
				TableCell cell;
				if ( dataStore.TryGetValue( key, out cell ) )
				{
					if ( cell.Column == null )
						throw new InvalidOperationException( "Cell type is unknown." );
					return cell.GuiText;
				}
				TableColumnDescription desc;
				if ( !table.Columns.TryGetValue( key, out desc ) )
					throw new InvalidOperationException( "Cell type is unknown." );
				return desc.DefaultValue;
			}
			set
			{
				TableCell cell;
				if ( dataStore.TryGetValue( key, out cell ) )
				{
					if ( cell.Column == null )
						throw new InvalidOperationException( "Cell type is unknown." );
					cell.Data = cell.Column.GuiConverter.ConvertFromInvariantString( value );
					return;
				}
				// interpret key as column name
				TableColumnDescription desc;
				if ( !table.Columns.TryGetValue( key, out desc ) )
					throw new InvalidOperationException( "Cell type is unknown." );
				cell = new TableCell( desc );
				cell.Data = cell.Column.GuiConverter.ConvertFromInvariantString( value );
				dataStore[key] = cell;
			}
		}

		///<summary>Adds an item to the collection.</summary>
		///<param name="item">The object to add to the collection.</param>
		public void Add( KeyValuePair<string, string> item )
		{
			Add( item.Key, item.Value );
		}

		///<summary>Removes all items from the collection.</summary>
		///<remarks>Default values cannot be removed by this (or other) functions.</remarks>
		public void Clear()
		{
			dataStore.Clear();
		}

		///<summary>Determines whether the collection contains a specific value.</summary>
		///<returns>true if <paramref name="item"/> is found in the collection; otherwise, false.</returns>
		///<param name="item">The object to locate in the collection.</param>
		public bool Contains( KeyValuePair<string, string> item )
		{
			string value;
			if ( !TryGetValue( item.Key, out value ) )
				return false;
			if ( value != item.Value )
				return false;
			return true;
		}

		///<summary>Copies the elements of the collection to an <see cref="T:System.Array"/> , starting at a particular <see cref="T:System.Array"/> index.</summary>
		///<param name="array">
		/// The one-dimensional <see cref="T:System.Array"/> that is the destination of the elements copied from <see cref="T:System.Collections.Generic.ICollection`1"/>. The <see cref="T:System.Array"/> must have zero-based indexing.
		///</param>
		///<param name="arrayIndex">The zero-based index in <paramref name="array"/> at which copying begins.</param>
		public void CopyTo( KeyValuePair<string, string>[] array, int arrayIndex )
		{
			foreach ( var element in dataStore )
				if ( element.Value.Column != null )
					array[arrayIndex++] = new KeyValuePair<string, string>( element.Key, element.Value.GuiText );
		}

		///<summary>Gets the number of elements contained in the collection.</summary>
		///<returns>The number of elements contained in the collection.</returns>
		public int Count
		{
			get
			{
				var i = 0;
				foreach ( var element in dataStore.Values )
					if ( element.Column != null )
						++i;
				return i;
			}
		}

		///<summary>Gets a value indicating whether the collection is read-only.</summary>
		///<returns>false always</returns>
		public bool IsReadOnly
		{
			get
			{
				return false;
			}
		}

		///<summary>Removes the first occurrence of a specific object from the collection.</summary>
		///<returns>true if <paramref name="item"/> was successfully removed from the collection; otherwise, false. This method also returns false if <paramref name="item"/> is not found in the original collection.</returns>
		///<param name="item">The object to remove from the collection.</param>
		public bool Remove( KeyValuePair<string, string> item )
		{
			if ( Contains( item ) && Remove( item.Key ) )
				return true;
			return false;
		}

		///<summary>Returns an enumerator that iterates through the collection.</summary>
		///<returns>A <see cref="T:System.Collections.Generic.IEnumerator`1"/> that can be used to iterate through the collection.</returns>
		public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
		{
			var pairs = new List<KeyValuePair<string, string>>( dataStore.Count );
			foreach ( var element in dataStore )
				if ( element.Value.Column != null )
					pairs.Add( new KeyValuePair<string, string>( element.Key, element.Value.GuiText ) );
			return pairs.GetEnumerator();
		}

		///<summary>Returns an enumerator that iterates through a collection.</summary>
		///<returns>An <see cref="T:System.Collections.IEnumerator"/> object that can be used to iterate through the collection.</returns>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
	}
}
