/*
 * Announces a new acquisition; its information container resolves the acquisition's constant
 * values.
 */
using Brimerel.Interfaces.InstrumentAccess_V1.MsScanContainer;

namespace Brimerel.Prometheus.Access.MsScanContainer {
	/// <summary>The event args of an opening acquisition stream.</summary>
	internal class MsAcquisitionOpeningEventArgsImpl : MsAcquisitionOpeningEventArgs {
		/// <summary>Initializes a new instance of the <see cref="MsAcquisitionOpeningEventArgsImpl"/> class.</summary>
		/// <param name="specificInformation">The acquisition's constant values.</param>
		internal MsAcquisitionOpeningEventArgsImpl(SpecificProxy specificInformation) {
			this.SpecificInformation = specificInformation;
		}
	}
}
