/*
 * Stand-in for the instrument software's user roles and its client licence check. A role is
 * named by the instrument's role node (or by the file "UserRole" in the instrument's folder); each
 * role has a fixed set of privileges. The licence check always refuses and grants nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Brimerel.Prometheus.Privileges
{
	public class Role : IEquatable<Role>
	{
		[Flags]
		public enum Set
		{
			None = 0,
			Api = 1,
			Extended = 2,
			Service = 4,
			Factory = 8,
			Developer = 16,
		}

		private static readonly string[] s_names = { "Monitor", "User", "Service", "Factory", "Developer" };
		private static readonly Set[] s_rights =
		{
			Set.None,
			Set.Api,
			Set.Api | Set.Extended | Set.Service,
			Set.Api | Set.Extended | Set.Service | Set.Factory,
			Set.Api | Set.Extended | Set.Service | Set.Factory | Set.Developer,
		};

		private readonly Set m_rights;

		/// <summary>The role named by the text; no role for null or an unknown name.</summary>
		public Role(string roles)
		{
			int index = Array.IndexOf(s_names, (roles ?? "").Trim());
			if (index >= 0)
			{
				CurrentRoleName = s_names[index];
				m_rights = s_rights[index];
			}
		}

		/// <summary>The role stored in the instrument's folder.</summary>
		public Role(string instrumentPath, string macAddress)
			: this(ReadRole(instrumentPath))
		{
		}

		private static string ReadRole(string instrumentPath)
		{
			string file = Path.Combine(instrumentPath, "UserRole");
			return File.Exists(file) ? File.ReadAllText(file) : null;
		}

		public string CurrentRoleName { get; private set; }

		public bool HasApi { get { return (m_rights & Set.Api) != 0; } }
		public bool HasService { get { return (m_rights & Set.Service) != 0; } }
		public bool HasFactory { get { return (m_rights & Set.Factory) != 0; } }
		public bool HasDeveloper { get { return (m_rights & Set.Developer) != 0; } }

		public string[] GetAllowedRoles()
		{
			return CurrentRoleName == null ? new string[0] : (string[])s_names.Clone();
		}

		public string[] GetPrivileges()
		{
			var result = new List<string>();
			foreach (Set privilege in new[] { Set.Api, Set.Extended, Set.Service, Set.Factory, Set.Developer })
				if ((m_rights & privilege) != 0)
					result.Add(GetUiNameOf(privilege, CultureInfo.InvariantCulture));
			return result.ToArray();
		}

		public static string GetUiNameOf(Set privilege, CultureInfo culture)
		{
			return privilege == Set.Api ? "API" : privilege.ToString();
		}

		public bool Equals(Role other)
		{
			return other != null && other.CurrentRoleName == CurrentRoleName;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as Role);
		}

		public override int GetHashCode()
		{
			return (CurrentRoleName ?? "").GetHashCode();
		}
	}
}

namespace Brimerel.Prometheus.Manager.Client.Licensing
{
	using Brimerel.Prometheus.Privileges;

	/// <summary>The client licence check; this stand-in refuses every assembly and grants nothing.</summary>
	public class ClientValidator
	{
		public bool Verify(Assembly callingAssembly, out Role.Set granted)
		{
			granted = Role.Set.None;
			return false;
		}
	}
}
