/*
 * Declares method tables and the method editor. IMethods creates, loads and replaces tables of a
 * type the caller names, each table holding rows that map column names to strings, with columns
 * described by ITableColumnDescription. IMethodEditor works on one method and stores it either
 * into caller streams or into byte arrays.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;

namespace Brimerel.Interfaces.InstrumentAccess_V1.Control.Methods
{
	public interface IMethods
	{
		ITable CreateTable(Type tableType);
		bool ReplaceTable(int tableIndex, long runningNumber, ITable table);
		ITable LoadTable(string methodName, int tableIndex, Type tableType);
	}

	public interface ITable
	{
		IList<ITableColumnDescription> ColumnInfo { get; }
		ITableRow CreateRow();
		IList<ITableRow> Rows { get; }
	}

	public interface IInclusionTable : ITable { }

	public interface IExclusionTable : ITable { }

	public interface ITableRow
	{
		IDictionary<string, string> ColumnValues { get; }
	}

	public interface ITableColumnDescription : IParameterDescription
	{
		bool Optional { get; }
		string[] AcceptedHeaderNames { get; }
	}
}

namespace Brimerel.Interfaces.ExactiveAccess_V1.Control.Methods
{
	using Brimerel.Interfaces.InstrumentAccess_V1.Control.Methods;

	public interface IExactiveTableRow : ITableRow
	{
		void SetXmlColumnValue(string key, string value);
		/// <summary>
		/// Try pattern: the bool tells whether the key was found, and as an out parameter the value
		/// is assigned either way.
		/// </summary>
		bool GetXmlColumnValue(string key, out string value);
	}
}

namespace Brimerel.Interfaces.ExactiveAccess_V2.Control.Methods
{
	using Brimerel.Interfaces.InstrumentAccess_V1.Control.Methods;

	/// <summary>A structured storage of named streams, handed in by the caller.</summary>
	public interface IStorage
	{
		Stream CreateStream(string name);
	}

	public interface IMethodEditor : IDisposable
	{
		/// <summary>
		/// Either overload also returns a two-dimensional table of records through its out
		/// parameter.
		/// </summary>
		void Store(IStorage destination, out string[,] cfr21Records);
		void Store(out byte[] data, out byte[] text, out string[,] cfr21Records);
		string[] Warnings { get; }
		string[] Errors { get; }
		bool Modified { get; }
		ITable LoadTable(Type tableType, int tableIndex);
		void StoreTable(ITable table, int tableIndex);
		string[] GetGlobalValueNames();
		string GetGlobalValueName(string name, CultureInfo culture);
		/// <summary>
		/// The value comes back untyped; the out TypeConverter is what a caller has for converting
		/// or displaying it.
		/// </summary>
		object GetGlobalValue(string name, out TypeConverter converter);
		void SetGlobalValue(string name, object value);
		string GetGlobalValueHelp(string name, CultureInfo culture);
	}
}
