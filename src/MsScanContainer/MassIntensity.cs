/*
 * Holds one mass-to-charge and intensity pair; both values are set once in the constructor and
 * have private setters, so consumers can only read them.
 */
using Brimerel.Interfaces.InstrumentAccess_V1.MsScanContainer;

namespace Brimerel.Prometheus.Access.MsScanContainer {
	/// <summary>A simple accessor class to a mass/intensity pair.</summary>
	internal class MassIntensity : IMassIntensity {
		/// <summary>Initializes a new instance of the <see cref="MassIntensity"/> class.</summary>
		/// <param name="mass">The mass.</param>
		/// <param name="intensity">The intensity.</param>
		internal MassIntensity(double mass, double intensity) {
			this.Mz = mass; this.Intensity = intensity;
		}
		/// <summary>
		/// Gets the mass value.
		/// </summary>
		public double Mz { get; private set; }
		/// <summary>
		/// Gets the intensity value.
		/// </summary>
		public double Intensity { get; private set; }
	}
}
