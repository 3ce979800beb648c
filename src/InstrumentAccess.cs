/*
 * The library's start: opens one instrument. It creates the instrument's settings, its InfoBag
 * and the parts that work through it, connects the InfoBag and hands each part out through its
 * API interface.
 */
using System;
using Brimerel.Interfaces.ExactiveAccess_V1.Control;
using Brimerel.Interfaces.ExactiveAccess_V1.Control.Acquisition;
using Brimerel.Interfaces.ExactiveAccess_V1.Control.InstrumentValues;
using Brimerel.Interfaces.ExactiveAccess_V2.Control.Methods;
using Brimerel.Interfaces.InstrumentAccess_V1;
using Brimerel.Interfaces.InstrumentAccess_V1.AnalogTraceContainer;
using Brimerel.Interfaces.InstrumentAccess_V1.Control.Methods;
using Brimerel.Interfaces.InstrumentAccess_V1.Control.Scans;
using Brimerel.Interfaces.InstrumentAccess_V1.MsScanContainer;
using Brimerel.Prometheus.Access.AnalogTraceContainer;
using Brimerel.Prometheus.Access.Control;
using Brimerel.Prometheus.Access.Control.Acquisition;
using Brimerel.Prometheus.Access.Control.InstrumentValues;
using Brimerel.Prometheus.Access.Control.Methods;
using Brimerel.Prometheus.Access.Control.Scans;
using Brimerel.Prometheus.Access.MsScanContainer;
using Brimerel.Prometheus.Manager.Client;
using Brimerel.Prometheus.Manager.Client.Licensing;

namespace Brimerel.Prometheus.Access
{
	/// <summary>Access to one instrument of the instrument service.</summary>
	public class InstrumentAccess : IDisposable
	{
		private readonly InfoBag m_bag;
		private readonly InstrumentValuesImpl m_values;
		private readonly MethodsImpl m_methods;
		private readonly MsScanContainerImpl m_scanContainer;
		private readonly AnalogTraceContainerImpl[] m_analogTraces;

		/// <summary>Opens the instrument that the service hosts under the id.</summary>
		public InstrumentAccess(int instrumentId)
		{
			var settings = new RegistryInstrumentSettings(instrumentId);
			m_bag = new InfoBag(instrumentId);
			m_values = new InstrumentValuesImpl(m_bag, settings, new ClientValidator());
			Acquisition = new AcquisitionImpl(m_values);
			Tunefile = new TunefileImpl(m_values);
			m_methods = new MethodsImpl(instrumentId, settings, m_bag, m_values);
			m_scanContainer = new MsScanContainerImpl(m_bag);
			m_analogTraces = new[] { new AnalogTraceContainerImpl(0, m_bag), new AnalogTraceContainerImpl(1, m_bag) };
			m_bag.Connect();
		}

		public IExactiveAcquisition Acquisition { get; private set; }

		public IExactiveInstrumentValues InstrumentValues
		{
			get { return m_values; }
		}

		public ITunefile Tunefile { get; private set; }

		public IMethods Methods
		{
			get { return m_methods; }
		}

		public IMsScanContainer MsScanContainer
		{
			get { return m_scanContainer; }
		}

		/// <summary>The analog trace of channel 0 or 1.</summary>
		public IAnalogTraceContainer GetAnalogTraceContainer(int channel)
		{
			return m_analogTraces[channel];
		}

		/// <summary>Locks the instrument for direct scans, exclusively or shared; disposing unlocks it.</summary>
		public IScans GetScans(bool exclusiveAccess)
		{
			return new ScansImpl(m_bag, m_values, exclusiveAccess);
		}

		/// <summary>Opens an editor on the method file.</summary>
		public IMethodEditor OpenMethodEditor(string methodFileName)
		{
			return m_methods.OpenMethodEditor(methodFileName);
		}

		public string CurrentUserRole
		{
			get { return m_values.CurrentUserRole; }
			set { m_values.CurrentUserRole = value; }
		}

		public string[] UserRoles
		{
			get { return m_values.UserRoles; }
		}

		public string[] Privileges
		{
			get { return m_values.Privileges; }
		}

		public event EventHandler UserRolesChanged
		{
			add { m_values.UserRolesChanged += value; }
			remove { m_values.UserRolesChanged -= value; }
		}

		public event EventHandler<ErrorsArrivedEventArgs> ErrorsArrived
		{
			add { m_scanContainer.ErrorsArrived += value; }
			remove { m_scanContainer.ErrorsArrived -= value; }
		}

		public void Dispose()
		{
			m_scanContainer.Shutdown();
		}
	}
}
