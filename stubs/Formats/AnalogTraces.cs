/*
 * Stand-in for the instrument software's analog trace text: "time;value0;value1", the time in
 * minutes since the acquisition started and the values of channels 0 and 1 in the invariant
 * culture. A missing or unreadable part has no value.
 */
using System.Globalization;

namespace Brimerel.Prometheus.FileIO
{
	public class AnalogTracesParser
	{
		public double? Time { get; private set; }

		/// <summary>The value of each channel.</summary>
		public double?[] Intensities { get; private set; }

		public void Scan(string traceInfo)
		{
			string[] parts = traceInfo.Split(';');
			Time = Parse(parts[0]);
			Intensities = new double?[2];
			for (int i = 0; i < Intensities.Length && i + 1 < parts.Length; i++)
				Intensities[i] = Parse(parts[i + 1]);
		}

		private static double? Parse(string text)
		{
			double value;
			return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : (double?)null;
		}
	}
}
