using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Linq;

using Brimerel.Interfaces.ExactiveAccess_V1.Control.InstrumentValues;
using Brimerel.Interfaces.InstrumentAccess_V1.Control;
using Brimerel.Interfaces.InstrumentAccess_V1.Control.InstrumentValues;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Manager.Client;
using Brimerel.Prometheus.Manager.Client.Licensing;
using Brimerel.Prometheus.Privileges;

namespace Brimerel.Prometheus.Access.Control.InstrumentValues
{
	/// <summary>
	/// The ExactiveInstrumentValues class encapsulates all instrument settings for an Exactive instrument.
	/// Each setting, also called "Instrument Value" is unique and can be calibrated or set to a value.
	/// <p>The Exactive Instrument always provides a complete list of settings.</p>
	/// </summary>
	internal class InstrumentValuesImpl : IExactiveInstrumentValues
	{
		#region Private consts & variables

		/// <summary>
		/// All node handles << 16 of nodes that are special for the factory (production test).
		/// This is the only list that must be updated as soon as new nodes are added to the instrument control
		/// tree that represent a setting which cannot be read or changed via the user role level.
		/// </summary>
		private readonly WellKnownNode[] ProhibitedWellKnownNodes = new[]
		{
			WellKnownNode.SecurityRoleSetting
		};

		/// <summary>
		/// All node handles << 16 of nodes that are special for the factory (production test).
		/// This is the only list that must be updated as soon as new nodes are added to the instrument control
		/// tree that represent a setting for the factory role level.
		/// </summary>
		private readonly WellKnownNode[] FactoryWellKnownNodes = new[]
		{
			WellKnownNode.AnalogOutput1,
			WellKnownNode.AnalogOutput2,
			WellKnownNode.SystemTemperature,
			WellKnownNode.OdcInterlockStatus,
			WellKnownNode.LdtsTemperature,
			WellKnownNode.MsTunefileAccess,
			WellKnownNode.UserExportedTunefile,
			WellKnownNode.UserExportedMasstable,
			WellKnownNode.LdtsMasstableOffset,
			WellKnownNode.LdtsMasstableGain,
			WellKnownNode.CalibrationStatus
		};

		/// <summary>
		/// All node handles << 16 of nodes that represent read only values.
		/// This is the only list that must be updated as soon as new nodes are added to the instrument control
		/// tree that represent a setting which cannot be set by the user.
		/// </summary>
		private readonly WellKnownNode[] ReadOnlyWellKnownNodes = new[]
		{
			WellKnownNode.DataTreeVersion,
			WellKnownNode.InstrumentName,
			WellKnownNode.Manufacturer,
			WellKnownNode.SerialNumber,
			WellKnownNode.FirmwareVersion,
			WellKnownNode.OdcInterlockStatus
		};

		private Dictionary<String, UInt64> m_namedValues = new Dictionary<string, ulong>(101, StringComparer.InvariantCultureIgnoreCase);
		private Dictionary<UInt64, Value> m_values = new Dictionary<ulong, Value>(101);

		private FullNodeInfo m_userRole;
		#endregion

		#region InstrumentValuesImpl - Internal properties

		internal InfoBag InfoBag { get; private set; }

		internal Role Role { get; private set; }
		internal ClientValidator Validator { get; private set; }

		#endregion

		#region InstrumentValuesImpl - Private methods

		private Value Get(UInt64 number, String name, bool isWellKnownNode, System.Reflection.Assembly callingAssembly)
		{
			// The rights are checked on every request, as the role or the calling assembly may differ from
			// those of the cached value.
			Role.Set granted;
			bool isAllowed = Validator.Verify(callingAssembly, out granted);

			if (!isAllowed && ProhibitedWellKnownNodes.Contains((WellKnownNode)number))
			{
				throw new PrivilegeNotHeldException("OperatingSystem");
			}

			bool readOnly;
			if (isWellKnownNode)
			{
				if (ReadOnlyWellKnownNodes.Contains((WellKnownNode)number))
				{
					// Only name available without permission, e.g. used for name matching in GetInstrumentValue. 
					readOnly = true;
				}
				else if (FactoryWellKnownNodes.Contains((WellKnownNode)number))
				{
					if (!isAllowed && (granted & Role.Set.Factory) == 0 && !Role.HasFactory)
					{
						throw new PrivilegeNotHeldException(Role.GetUiNameOf(Role.Set.Factory, CultureInfo.CurrentUICulture));
					}
					readOnly = false;
				}
				else
				{
					readOnly = !Role.HasApi && (granted & Role.Set.Api) == 0;
				}
			}
			else
			{
				if (!isAllowed && (granted & Role.Set.Service) == 0 && !Role.HasService)
				{
					throw new PrivilegeNotHeldException(Role.GetUiNameOf(Role.Set.Service, CultureInfo.CurrentUICulture));
				}
				readOnly = !Role.HasDeveloper && (granted & Role.Set.Developer) == 0;
			}

			Value value;
			if (!m_values.TryGetValue(number, out value) || value.ReadOnly != readOnly)
			{
				value = new Value(this, number, name, readOnly);
				m_values[number] = value;
			}

			return value;
		}
		#endregion

		#region InstrumentValuesImpl - Private properties

		internal String CurrentUserRole
		{
			get { return Role.CurrentRoleName; }
			set
			{
				foreach (string r in UserRoles)
				{
					if (r.Equals(value, StringComparison.InvariantCulture))
					{
						m_userRole.ExecuteContextMenu("Set", r);
						break;
					}
				}
			}
		}

		internal String[] UserRoles
		{
			get { return Role.GetAllowedRoles(); }
		}

		internal String[] Privileges
		{
			get { return Role.GetPrivileges(); }
		}
		#endregion

		#region InstrumentValuesImpl - Public internal events

		internal event EventHandler UserRolesChanged;
		#endregion

		#region InstrumentValuesImpl.Class - Internal methods

		/// <summary>
		/// Initializes a new instance of the ExactiveInstrumentValues class with an instrument scope.
		/// </summary>
		internal InstrumentValuesImpl(InfoBag bag, InstrumentSettings settings, ClientValidator clientValidator)
		{
			Validator = clientValidator;
			Role = LoadInitialRole(settings);
			InfoBag = bag;
			InfoBag.ConnectionChanged += InfoBag_ConnectionChanged;
			m_userRole = InfoBag.Track(WellKnownNode.SecurityRoleSetting);
			m_userRole.DataChanged += UserRole_DataChanged;

			Type t = typeof(WellKnownNode);
			List<string> valueNames = new List<string>();

			foreach (ulong value in Enum.GetValues(t))
			{
				// This removes aliases
				string name = Enum.Format(t, value, "g");

				if (!ProhibitedWellKnownNodes.Contains((WellKnownNode)value))
				{
					// Allow read access to wellknoen nodes by name
					m_namedValues[name] = value;
					valueNames.Add(name);
				}
			}

			ValueNames = valueNames.ToArray();
		}

		private Role LoadInitialRole(InstrumentSettings settings)
		{
			string instrumentPath = settings.InstrumentPath;

			if (Directory.Exists(instrumentPath))
			{
				// Exact instrument name
				return new Role(instrumentPath, settings.MacAddress);
			}

			// Device doesn't exist
			return new Role(null);
		}

		private void EvaluateUserRoles(string roles)
		{
			// Create a new Role object
			Role r = new Role(roles);

			if (!r.Equals(Role))
			{
				string oldRole = Role.CurrentRoleName;

				// Switch to the new object
				Role = r;

				if (UserRolesChanged != null)
				{
					UserRolesChanged(this, EventArgs.Empty);
				}

				if (oldRole != Role.CurrentRoleName && InfoBag.Connected)
				{
					foreach (Value v in m_values.Values)
					{
						v.RequestContextMenu();
					}
				}
			}
		}

		private void UserRole_DataChanged(object sender, ControlTreeDataEventArgs e)
		{
			EvaluateUserRoles((e.TreeData == null) ? null : e.TreeData.Value);
		}

		private bool m_connectionEstablished;

		private void InfoBag_ConnectionChanged(object sender, EventArgs e)
		{
			if (InfoBag.Connected)
			{
				m_connectionEstablished = true;
			}
			else if (m_connectionEstablished)
			{
				m_connectionEstablished = false;
				EvaluateUserRoles(null);

				foreach (Value value in m_values.Values)
				{
					value.AnalyzeContextMenu();
				}
			}
		}
		#endregion

		#region Object and UI method implementation

		/// <summary>
		/// Gets the instance of the instrument value of the specified name.
		/// </summary>
		/// <param name="name">
		/// The instrument value name. Must match ValueNames.
		/// </param>
		/// <returns>If the name can not be found null is returned.</returns>
		public IExactiveValue Get(String name)
		{
			UInt64 id;
			if (m_namedValues.TryGetValue(name, out id))
			{
				return Get(id, name, true, Assembly.GetCallingAssembly());
			}
			return null;
		}

		IValue IInstrumentValues.Get(String name)
		{
			UInt64 id;
			if (m_namedValues.TryGetValue(name, out id))
			{
				return Get(id, name, true, Assembly.GetCallingAssembly());
			}
			return null;
		}

		/// <summary>
		/// Gets the instance of the instrument value of the specified id.
		/// </summary>
		/// <param name="number">
		/// The numeric id. Entries from WellKnownNode enumeration will be mapped to a known name,
		/// all other ids without defined name.
		/// </param>
		/// <returns>If the name can not be found null is returned.</returns>
		public IExactiveValue Get(UInt64 number)
		{
			if (Enum.IsDefined(typeof(WellKnownNode), number))
			{
				// Id is known explicitely, we use well-known node and guarantee name resolving.
				return Get(number,
							Enum.Format(typeof(WellKnownNode), number, "g"),
							true, Assembly.GetCallingAssembly());
			}
			else
			{
				// Id is arbitrary, we use it as name, too.
				return Get(number,
							number.ToString(NumberFormatInfo.InvariantInfo),
							false, Assembly.GetCallingAssembly());
			}
		}

		IValue IInstrumentValues.Get(UInt64 number)
		{
			if (Enum.IsDefined(typeof(WellKnownNode), number))
			{
				// Id is known explicitely, we use well-known node and guarantee name resolving.
				return Get(number,
							Enum.Format(typeof(WellKnownNode), number, "g"),
							true, Assembly.GetCallingAssembly());
			}
			else
			{
				// Id is arbitrary, we use it as name, too.
				return Get(number,
							number.ToString(NumberFormatInfo.InvariantInfo),
							false, Assembly.GetCallingAssembly());
			}
		}

		/// <summary>
		/// A list of readable names, which are mapped via Get(name) to a IValue instance.
		/// </summary>
		public string[] ValueNames { get; private set; }


		#endregion
	}
}
