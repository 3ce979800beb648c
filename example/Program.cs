/*
 * A client of the library on the stand-in service: hosts one instrument, opens it, switches it on,
 * sets one value, runs an acquisition of one scan and prints that scan's centroids.
 */
using System;
using Brimerel.Prometheus.Access;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Data.SharedMemory;
using Brimerel.Prometheus.Manager;

static class Program
{
	const ulong SprayVoltage = 0x1000000;

	static void Main()
	{
		// The instrument's part: one instrument with a spray voltage, used in the developer role.
		var instrument = InstrumentService.Host(1);
		instrument.SetNode(SprayVoltage, "SprayVoltage", "3.5", new ControlTreeContextItem("Set", "float:0,8,0.1", "3.5", "Spray voltage [kV]"));
		instrument.SetValue((ulong)WellKnownNode.SecurityRoleSetting, "Developer");

		using (var access = new InstrumentAccess(1))
		{
			var acquisition = access.Acquisition;
			Console.WriteLine("State: " + acquisition.State.Description);
			Console.WriteLine("Switch on: " + acquisition.SetMode(acquisition.CreateOnMode()));
			Console.WriteLine("Set the spray voltage to 4 kV: " + access.InstrumentValues.Get(SprayVoltage).Set("4"));

			access.MsScanContainer.MsScanArrived += (sender, e) =>
			{
				using (var scan = e.GetScan())
					foreach (var centroid in scan.Centroids)
						Console.WriteLine("  m/z {0:F4}  intensity {1:F0}", centroid.Mz, centroid.Intensity);
			};
			Console.WriteLine("Start an acquisition of one scan: " + acquisition.StartAcquisition(acquisition.CreateAcquisitionLimitedByCount(1)));

			// The instrument streams the scan.
			instrument.StartAcquisition("RawFileName=example", "", "", "", null);
			instrument.ScanDone(new ScanBuilder().Header(0.01, 1, 0, 0, 0, 0, 0).Centroid(445.12f, 1.2e6f).Centroid(536.17f, 3.4e5f).Build());

			Console.WriteLine("Cancel: " + acquisition.CancelAcquisition());
			instrument.EndAcquisition();
		}
	}
}
