/*
 * Declares the contract for reading and setting instrument values. IReadback gives a value's
 * current IContent and raises ContentChanged with new content; IValue adds a numeric id, set and
 * command descriptions; IInstrumentValues finds a value by name or by number.
 */
using System;

namespace Brimerel.Interfaces.InstrumentAccess_V1.Control
{
	/// <summary>A snapshot of one instrument value.</summary>
	public interface IContent
	{
		string Content { get; }
		string Unit { get; }
		int Status { get; }
		string Help { get; }
	}

	/// <summary>A value of the instrument that can be read and followed.</summary>
	public interface IReadback
	{
		string Name { get; }
		IContent Content { get; }
		event EventHandler<ContentChangedEventArgs> ContentChanged;
	}

	public abstract class ContentChangedEventArgs : EventArgs
	{
		/// <summary>
		/// The setter is protected, so only a derived class can fill the content.
		/// </summary>
		public IContent Content { get; protected set; }
	}

	/// <summary>Describes a command or a parameter and the arguments it accepts.</summary>
	public interface IParameterDescription
	{
		string Name { get; }
		string Selection { get; }
		string DefaultValue { get; }
		string Help { get; }
	}
}

namespace Brimerel.Interfaces.InstrumentAccess_V1.Control.InstrumentValues
{
	public interface IValue : IReadback
	{
		ulong Id { get; }
		IParameterDescription SetParameterDescription { get; }
		IParameterDescription[] Commands { get; }
		event EventHandler CommandsChanged;
		/// <summary>
		/// Set and Execute report only a bool; no other detail of the outcome comes back through
		/// this interface.
		/// </summary>
		bool Set(string argument);
		bool Execute(string command, string argument);
	}

	public interface IInstrumentValues
	{
		IValue Get(string name);
		IValue Get(ulong number);
		string[] ValueNames { get; }
	}
}

namespace Brimerel.Interfaces.ExactiveAccess_V1.Control
{
	public interface ITunefile
	{
		event EventHandler Changed;
		string Name { get; }
		bool Modified { get; }
		bool Load(string filename);
		bool Store(string filename);
	}
}

namespace Brimerel.Interfaces.ExactiveAccess_V1.Control.InstrumentValues
{
	using Brimerel.Interfaces.InstrumentAccess_V1.Control.InstrumentValues;

	public interface IExactiveValue : IValue
	{
	}

	public interface IExactiveInstrumentValues : IInstrumentValues
	{
		/// <summary>
		/// Hides the base Get with a narrower result type; an implementer supplies both, and a
		/// caller through IInstrumentValues gets an IValue.
		/// </summary>
		new IExactiveValue Get(string name);
		new IExactiveValue Get(ulong number);
	}
}
