using System;
using Brimerel.Interfaces.ExactiveAccess_V1.Control.Acquisition.Workflow;
using Brimerel.Interfaces.InstrumentAccess_V1.Control;
using Brimerel.Prometheus.Access.Control.InstrumentValues;

namespace Brimerel.Prometheus.Access.Control.Acquisition
{
	/// <summary>
	/// Acquisition trigger that waits for a contact closure.
	/// </summary>
	internal class WaitForContactClosureTrigger : Readback, ITrigger
	{
		#region Construction

		/// <summary>
		/// Create a new instance.
		/// </summary>
		/// <param name="instrumentValues">The parent instrument values object.</param>
		internal WaitForContactClosureTrigger(InstrumentValuesImpl instrumentValues)
			: base(instrumentValues, ulong.MaxValue, TriggerName)
		{
			m_instrumentValuesImpl = instrumentValues;
		}

        #endregion // Construction

        #region ITrigger Members

        /// <summary>
        /// Name of the trigger.
        /// </summary>
        public override string Name
        {
            get
            { 
                return TriggerName; 
            }
        } 
        #endregion

        internal const String TriggerName = "WaitForContactClosure";

        #region Fields
        private InstrumentValuesImpl m_instrumentValuesImpl;
        #endregion // Fields
	}
}
