using System;
using System.Reflection;
using System.Security.AccessControl;

using Brimerel.Interfaces.ExactiveAccess_V1.Control;
using Brimerel.Prometheus.Access.Control.InstrumentValues;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Manager.Client;
using Brimerel.Prometheus.Privileges;

namespace Brimerel.Prometheus.Access.Control
{
	/// <summary>
	/// ExactiveTunefile applies to an Exactive Instrument Tunefile
	/// and manages a loaded instance of a tunefile.
	/// </summary>
	internal class TunefileImpl : ITunefile
	{
		#region Public events

		/// <summary>
		/// Occurs if the tunefile (content) is changed.
		/// </summary>
		public event EventHandler Changed;

		#endregion

		#region Private consts & variables

		private InstrumentValuesImpl m_instrumentValues;

		private FullNodeInfo m_tunefileNode;
		#endregion

		#region TunefileImpl - Public properties

		/// <summary>
		/// Gets the file name of the loaded tunefile.
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// Gets a value indicating if the tunefile contents is modified.
		/// </summary>
		public bool Modified { get; private set; }

		#endregion

		#region TunefileImpl - Constructor

		/// <summary>
		/// Initializes a new instance of the TunefileClass class.
		/// </summary>
		internal TunefileImpl(InstrumentValuesImpl box)
		{
			m_instrumentValues = box;

			m_tunefileNode = m_instrumentValues.InfoBag.Track(WellKnownNode.MsTunefileAccess);
			Name = "";
			Modified = false;

			m_tunefileNode.DataChanged += TunefileNode_DataChanged;
			TunefileNode_DataChanged(m_tunefileNode.Data);
		}

		#endregion

		#region TunefileImpl - Public methods

		/// <summary>
		/// Initializes the ExactiveTunefileClass instance with a tunefile specified
		/// in the filename parameter.
		/// </summary>
		/// <param name="filename">
		/// Specifies the information's source. The source consists of
		///     a tunefile containing the instrument settings.
		/// </param>
		/// <returns>Returns true if the instance is load from disc, otherwise false.</returns>
		/// <remarks>
		/// Several methods, such as IInstrumentAccess.ExecuteContextMenu("Tune", ...,
		/// ...), the ExactiveInstrument.RestoreDataFromLibrary or the ExactiveInstrument.TuneMs method,
		/// use the tunefile data internally.
		/// </remarks>
		public bool Load(String filename)
		{
			Role.Set grantedPrivileges;
			if (!m_instrumentValues.Validator.Verify(Assembly.GetCallingAssembly(), out grantedPrivileges)
				&& (grantedPrivileges & Role.Set.Api) == 0 && !m_instrumentValues.Role.HasApi)
			{
				throw new PrivilegeNotHeldException(Role.GetUiNameOf(Role.Set.Api, System.Globalization.CultureInfo.CurrentUICulture));
			}
			return m_tunefileNode.ExecuteContextMenu("Load", filename);
		}

		/// <summary>
		/// Stores the data in the tunefile loaded in the TunefileClass and stores the contents to disc.
		/// </summary>
		/// <param name="filename">
		/// Specifies the file to which the loaded tunefile data should be saved.
		/// </param>
		/// <returns>Returns true if the tunefile data was stored.</returns>
		public bool Store(String filename)
		{
			Role.Set grantedPrivileges;
			if (!m_instrumentValues.Validator.Verify(Assembly.GetCallingAssembly(), out grantedPrivileges)
				&& (grantedPrivileges & Role.Set.Api) == 0 && !m_instrumentValues.Role.HasApi)
			{
				throw new PrivilegeNotHeldException(Role.GetUiNameOf(Role.Set.Api, System.Globalization.CultureInfo.CurrentUICulture));
			}
			return m_tunefileNode.ExecuteContextMenu("Save", filename);
		}

		#endregion

		#region TunefileClass - Event response methods

		/// <summary>
		/// OnDataChanged is raised, if we receive new data in the control subtree.
		/// </summary>
		private void TunefileNode_DataChanged(ControlTreeData data)
		{
			bool? mod = null;
			string filename = null;

			if (data != null)
			{
				string[] values = (data.Value ?? "").Split(new[] { ';' }, 2);

				if (values.Length == 2)
				{
					switch (values[0])
					{
						case "modified":
							mod = true;
							filename = values[1];
							break;
						case "unmodified":
							mod = false;
							filename = values[1];
							break;
					}
				}
			}

			if (!mod.HasValue)
			{
				mod = false;
				filename = "";
			}

			if (mod.Value != Modified || filename != Name)
			{
				Modified = mod.Value;
				Name = filename;

				if (Changed != null)
				{
					Changed(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// OnDataChanged is raised, if we receive new data in the control subtree.
		/// </summary>
		private void TunefileNode_DataChanged(object sender, ControlTreeDataEventArgs e)
		{
			TunefileNode_DataChanged(e.TreeData);
		}

		#endregion
	}
}
