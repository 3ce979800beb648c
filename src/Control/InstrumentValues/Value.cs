using System;
using System.Security.AccessControl;
using Brimerel.Interfaces.ExactiveAccess_V1.Control.InstrumentValues;
using Brimerel.Interfaces.InstrumentAccess_V1.Control;
using Brimerel.Interfaces.InstrumentAccess_V1.Control.InstrumentValues;
using Brimerel.Prometheus.Manager.Client;
using Brimerel.Prometheus.Privileges;
using System.Linq;

namespace Brimerel.Prometheus.Access.Control.InstrumentValues
{
	internal class Value : Readback, IValue, IExactiveValue
	{
		#region InstrumentValuesImpl.Value - Public properties

		/// <summary>
		/// Gets the unique identifier of the instrument value.
		/// </summary>
		public UInt64 Id
		{
			get { return (UInt64) Node.Handle; }
		}

		/// <summary>
		/// Gets a value indicating if the instrument value can be modified.
		/// </summary>
		internal bool ReadOnly { get; private set; }

		/// <summary>
		/// Gets an instance of the setting command.
		/// </summary>
		public IParameterDescription SetParameterDescription
		{
			get { return Commands.SingleOrDefault(n => n.Name == "Set"); }
		}
		
		#endregion

		#region InstrumentValuesImpl.Value - Internal methods

		internal Value(InstrumentValuesImpl box, UInt64 node, String name, bool readOnly) : base(box, node, name)
		{
			ReadOnly = readOnly;
			Node.ContextMenuChanged += Node_ContextMenuChanged;
			Node.AutoAcquireContextMenu = true;
		}

		internal void RequestContextMenu()
		{
			if (InstrumentValues.InfoBag.Connected)
			{
				Node.AutoAcquireContextMenu = false;
				Node.AutoAcquireContextMenu = true;
			}
		}

		internal void AnalyzeContextMenu()
		{
			Commands = ParameterDescription.CreateFrom(InstrumentValues.InfoBag.Connected ? Node.ContextMenu : null);
		}

		private void Node_ContextMenuChanged(object sender, EventArgs e)
		{
			AnalyzeContextMenu();
		}
		
		#endregion

		#region Object and UI method implementation

		/// <summary>
		/// Sets the value.
		/// </summary>
		/// <param name="argument">
		/// The argument according to SetParameterDescription.
		/// </param>
		/// <returns>Returns if the operation succeeded.</returns>
		public bool Set(String argument)
		{
			return Execute("Set", argument);
		}

		#endregion

		#region InstrumentValuesImpl.Value - Private consts & variables

		private IParameterDescription[] m_commands = { };

		public IParameterDescription[] Commands
		{
			get { return m_commands; }
			private set
			{
				IParameterDescription[] commands = ReadOnly
					? new IParameterDescription[] { }
					: (value ?? new IParameterDescription[] { });

				bool unchanged = false;
				if (Commands == null)
				{
					unchanged = commands.Length == 0;
				}
				else if (commands.Length == Commands.Length)
				{
					unchanged = true;
					for (int i = 0; i < commands.Length; i++)
					{
						if (commands[i].Name != Commands[i].Name
							|| commands[i].Selection != Commands[i].Selection
							|| commands[i].DefaultValue != Commands[i].DefaultValue
							|| commands[i].Help != Commands[i].Help)
						{
							unchanged = false;
						}
					}
				}

				m_commands = commands;
				if (!unchanged && CommandsChanged != null)
				{
					CommandsChanged(this, EventArgs.Empty);
				}
			}
		}

		#endregion

		#region InstrumentValuesImpl.Value - Public events

		/// <summary>
		/// Occurs if the number of commands or command descriptions (on the same instance) are changed.
		/// </summary>
		public event EventHandler CommandsChanged;
		#endregion

		#region InstrumentValuesImpl.Value - Public properties

		/// <summary>
		/// Executes the specified command.
		/// </summary>
		/// <param name="command">The command name to be executed, must exist in Commands.</param>
		/// <param name="argument">An optional argument, meaning depends on command selection.</param>
		/// <returns></returns>
		public bool Execute(string command, string argument)
		{
			if (!ParameterDescription.Verify(Commands, command, ref argument))
			{
				return false;
			}

			return Node.ExecuteContextMenu(command, argument);
		}
		
		#endregion
	}
}
