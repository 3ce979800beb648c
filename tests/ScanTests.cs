/*
 * Tests that a hosted instrument's acquisition events, scans, error logs and analog traces reach
 * the paired InstrumentAccess with the expected values. Each test gets an instrument and its
 * access from Hosting.Host, drives the instrument with StartAcquisition, ScanDone, AnalogTraces or
 * EndAcquisition, and then checks the events or the objects queried on the access side. Most scans
 * come from the three-peak builder in Scan() and are caught by Receive. Several tests read the
 * Users count of a built scan and expect it to fall to zero once every scan handle and the access
 * object are disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.Interfaces.InstrumentAccess_V1;
using Brimerel.Interfaces.InstrumentAccess_V1.AnalogTraceContainer;
using Brimerel.Interfaces.InstrumentAccess_V1.MsScanContainer;
using Brimerel.Prometheus.Data.SharedMemory;
using Brimerel.Prometheus.Manager;
using Xunit;
using V2 = Brimerel.Interfaces.InstrumentAccess_V2.MsScanContainer;

namespace Brimerel.Prometheus.Access.Tests
{
	public class ScanTests
	{
		/// <summary>
		/// B and C are passed as the last two Header arguments and are also used by Mass, so the
		/// profile mass expectations assume the scan turns frequencies into masses with these two
		/// coefficients.
		/// </summary>
		private const double B = 4e8, C = 1e9;
		private const string InitString = "RawFileName=/data/run1\nOperator=me";
		private const string TuneHeader = "SprayVoltage:double\nLensMode:int";
		private const string TrailerHeader = "Injection:double\nMicroScans:int";
		private const string StatusHeader = "Pressure:double";

		/// <summary>The calibrated mass at the frequency, computed here from the formula.</summary>
		private static double Mass(double f)
		{
			// For example, f = 1004 gives 4e8 / 1008016 ≈ 396.819 plus 1e9 / 1004^4 ≈ 0.001, about
			// 396.82.
			return B / Math.Pow(f, 2) + C / Math.Pow(f, 4);
		}

		/// <summary>Three peaks: featured, plain (default feature) and featured; offsets on; a profile entry each.</summary>
		private static ScanBuilder Scan()
		{
			// Start time 1.5 and scan number 7 are checked in CommonInformation. The profile
			// starts at frequency 1000 with a step of 0.5. The entries start at indices 4, 8 and
			// 12 and hold three, one and zero intensities, so the scan has four profile points.
			// The centroid intensities sum to 3500, which is the expected Tic.
			return new ScanBuilder().Header(1.5, 7, 0, 0, 0, B, C).DefaultFeature(0x80)
				.Centroid(400.25f, 1000f, 2, 0x300000)
				.Centroid(500.5f, 2000f)
				.Centroid(600.75f, 500f, 0xFF, 0xC00000)
				.Resolutions(70000f, 60000f, 50000f)
				.Profile(1000, 0.5)
				.ProfileEntry(4, 0.25f, 10f, 20f, 30f)
				.ProfileEntry(8, 0f, 5f)
				.ProfileEntry(12, 0f)
				.Noise(300f, 10f, 1f).Noise(700f, 20f, 2f)
				.Trailer(TrailerHeader, 25.5, 4).StatusLog(StatusHeader, 0.5).TuneData(TuneHeader, 3.5, 2);
		}

		/// <summary>
		/// Works only because the instrument raises MsScanArrived synchronously inside ScanDone.
		/// The handler is removed before returning, so later scans are not captured, and the caller
		/// disposes the returned scan.
		/// </summary>
		private static V2.IMsScan Receive(HostedInstrument instrument, InstrumentAccess access, ScanInfo info)
		{
			V2.IMsScan scan = null;
			// The cast exposes the V2 members the tests read, such as CentroidCount and the
			// ICentroid flags.
			EventHandler<MsScanEventArgs> handler = (s, e) => scan = (V2.IMsScan)e.GetScan();
			access.MsScanContainer.MsScanArrived += handler;
			instrument.ScanDone(info);
			access.MsScanContainer.MsScanArrived -= handler;
			return scan;
		}

		private static void StartAcquisition(HostedInstrument instrument, string trueFileName = null)
		{
			// The same four headers are always passed, so trailer, status and tune fields are
			// declared before any scan arrives.
			instrument.StartAcquisition(InitString, TuneHeader, TrailerHeader, StatusHeader, trueFileName);
		}

		// --- acquisition opening and closing

		[Theory]
		[InlineData("/data/true.raw", "/data/true.raw")]
		[InlineData(null, "/data/run1.raw")]
		public void OpeningCarriesTheConstantValues(string trueFileName, string expected)
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			using (access)
			{
				// The handler stores the event arguments so the assertions can run after
				// StartAcquisition returns.
				MsAcquisitionOpeningEventArgs opening = null;
				access.MsScanContainer.AcquisitionStreamOpening += (s, e) => opening = e;
				StartAcquisition(instrument, trueFileName);
				string value;
				Assert.True(opening.SpecificInformation.TryGetValue("TrueFileName", out value));
				// With no true file name, the expected value is RawFileName from InitString with
				// ".raw" appended: "/data/run1" becomes "/data/run1.raw".
				Assert.Equal(expected, value);
				Assert.True(opening.SpecificInformation.TryGetValue("Operator", out value));
				Assert.Equal("me", value);
				// Injection is declared only as a trailer field, so it must not appear among the
				// constant values.
				Assert.False(opening.SpecificInformation.TryGetValue("Injection", out value));
			}
		}

		[Fact]
		public void ClosingIsRaised()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			using (access)
			{
				bool closed = false;
				access.MsScanContainer.AcquisitionStreamClosing += (s, e) => closed = true;
				StartAcquisition(instrument);
				// Closing is expected to be raised synchronously by EndAcquisition.
				instrument.EndAcquisition();
				Assert.True(closed);
			}
		}

		// --- scans

		[Fact]
		public void CentroidsCarryTheirValuesAndProfiles()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			using (access)
			using (var scan = Receive(instrument, access, Scan().Build()))
			{
				var centroids = new List<V2.ICentroid>();
				var profiles = new List<IMassIntensity[]>();
				foreach (var centroid in scan.Centroids)
				{
					centroids.Add(centroid);
					profiles.Add(centroid.Profile);
				}
				Assert.Equal(3, scan.CentroidCount);
				Assert.Equal(new[] { 400.25, 500.5, 600.75 }, centroids.Select(c => c.Mz));
				Assert.Equal(new[] { 1000.0, 2000, 500 }, centroids.Select(c => c.Intensity));
				// Only the first centroid reports charge 2. The plain centroid has none, and the
				// third's 0xFF charge comes back as null.
				Assert.Equal(new int?[] { 2, null, null }, centroids.Select(c => c.Charge));
				// These four flag rows are what the assertions fix for the feature values
				// 0x300000, the default 0x80 and 0xC00000.
				Assert.Equal(new bool?[] { true, false, false }, centroids.Select(c => c.IsExceptional));
				Assert.Equal(new bool?[] { true, false, false }, centroids.Select(c => c.IsReferenced));
				Assert.Equal(new bool?[] { false, false, true }, centroids.Select(c => c.IsMerged));
				Assert.Equal(new bool?[] { false, false, true }, centroids.Select(c => c.IsFragmented));
				Assert.Equal(new double?[] { 70000, 60000, 50000 }, centroids.Select(c => c.Resolution));
				Assert.Equal(new[] { 10.0, 20, 30 }, profiles[0].Select(p => p.Intensity));
				for (int k = 0; k < 3; k++)
					Assert.Equal(Mass(1000 + 0.5 * (4 + k)) + 0.25, profiles[0][k].Mz, 9);
				// The second entry starts at index 8, which gives frequency 1004 and no offset.
				Assert.Equal(Mass(1004), profiles[1].Single().Mz, 9);
				Assert.Empty(profiles[2]);
			}
		}

		[Fact]
		public void ProfileDataHoldsEveryPoint()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			using (access)
			using (var scan = Receive(instrument, access, Scan().Build()))
			{
				var masses = new double[4];
				var intensities = new double[4];
				// There are four points: the 3 + 1 + 0 intensities of the entries, joined in
				// centroid order.
				Assert.Equal(4, scan.ProfileCount);
				// The arrays must already hold at least ProfileCount elements, as
				// ProfileDataNeedsArraysLargeEnough checks.
				scan.GetProfileData(ref masses, ref intensities);
				Assert.Equal(new[] { 10.0, 20, 30, 5 }, intensities);
				var expected = new[] { Mass(1002) + 0.25, Mass(1002.5) + 0.25, Mass(1003) + 0.25, Mass(1004) };
				for (int i = 0; i < 4; i++)
					Assert.Equal(expected[i], masses[i], 9);
			}
		}

		[Fact]
		public void NoiseBandHoldsTheNodes()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			using (access)
			using (var scan = Receive(instrument, access, Scan().Build()))
			{
				var noise = scan.NoiseBand.ToList();
				// Only the first two values of each Noise call are checked. The third value (1 and
				// 2) is not read here.
				Assert.Equal(new[] { 300.0, 700 }, noise.Select(n => n.Mz));
				Assert.Equal(new[] { 10.0, 20 }, noise.Select(n => n.Intensity));
			}
		}

		[Fact]
		public void CommonInformationComesFromHeaderAndCentroids()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			using (access)
			using (var scan = Receive(instrument, access, Scan().Build()))
			{
				var info = scan.CommonInformation;
				object raw;
				string value;
				Assert.True(info.TryGetRawValue("StartTime", out raw));
				Assert.Equal(1.5, raw);
				Assert.True(info.TryGetValue("ScanNumber", out value));
				Assert.Equal("7", value);
				var source = MsScanInformationSource.Unknown;
				// Passing Unknown searches every source, and the source where the value was found
				// is written back.
				Assert.True(info.TryGetValue("Tic", out value, ref source));
				Assert.Equal("3500", value);
				Assert.Equal(MsScanInformationSource.Common, source);
				source = MsScanInformationSource.Trailer;
				// Naming a source limits the lookup to it. Tic is not in the trailer, so the
				// lookup fails and the source is reset to Unknown.
				Assert.False(info.TryGetValue("Tic", out value, ref source));
				Assert.Equal(MsScanInformationSource.Unknown, source);
			}
		}

		[Fact]
		public void SpecificInformationResolvesEverySource()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			using (access)
			{
				StartAcquisition(instrument);
				using (var scan = Receive(instrument, access, Scan().Build()))
				{
					var info = scan.SpecificInformation;
					string value;
					object raw;
					Assert.True(info.TryGetValue("Injection", out value));
					Assert.Equal("25.5", value);
					Assert.True(info.TryGetRawValue("MicroScans", out raw));
					// The value is boxed as an int because TrailerHeader declares MicroScans as
					// ":int". TryGetValue instead returns the text form, as "25.5" shows.
					Assert.Equal(4, raw);
					var expected = new Dictionary<string, MsScanInformationSource>
					{
						{ "Injection", MsScanInformationSource.Trailer },
						{ "Pressure", MsScanInformationSource.Status },
						{ "LensMode", MsScanInformationSource.TuneData },
						{ "Operator", MsScanInformationSource.Constant },
					};
					foreach (var pair in expected)
					{
						// None is passed as the search-any value and is expected to be replaced by
						// the source the key came from.
						var source = MsScanInformationSource.None;
						Assert.True(info.TryGetRawValue(pair.Key, out raw, ref source));
						Assert.Equal(pair.Value, source);
					}
					// TuneData restricts the lookup to the tune section, where SprayVoltage is
					// declared.
					var given = MsScanInformationSource.TuneData;
					Assert.True(info.TryGetValue("SprayVoltage", out value, ref given));
					Assert.Equal("3.5", value);
				}
			}
		}

		[Fact]
		public void ScanOfAnotherServerIsIgnored()
		{
			InstrumentAccess access, other;
			Hosting.Host(out access);
			var second = Hosting.Host(out other);
			using (access)
			using (other)
			{
				bool arrived = false;
				access.MsScanContainer.MsScanArrived += (s, e) => arrived = true;
				var info = Scan().Build();
				// The scan goes through the second host only, so the first access must neither
				// raise an event nor keep it as its last scan.
				second.ScanDone(info);
				Assert.False(arrived);
				Assert.Null(access.MsScanContainer.GetLastMsScan());
				// One user remains, matching the last-scan reference that an access keeps, as the
				// next test shows for a single host.
				Assert.Equal(1, info.Users);
			}
		}

		[Fact]
		public void LastScanIsHeldUntilItsLastHandleIsDisposed()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			var first = Scan().Build();
			var second = Scan().Build();
			instrument.ScanDone(first);
			var held = access.MsScanContainer.GetLastMsScan();
			instrument.ScanDone(second);
			// The container has moved on to the second scan, so only the held handle keeps the
			// first scan alive.
			Assert.Equal(1, first.Users);
			held.Dispose();
			Assert.Equal(0, first.Users);
			// After its last handle is gone, the scan refuses further reads.
			Assert.Throws<ObjectDisposedException>(() => held.CentroidCount);
			using (var last = access.MsScanContainer.GetLastMsScan())
				Assert.Equal(3, last.CentroidCount);
			access.Dispose();
			// Disposing the access releases its hold on the last scan.
			Assert.Equal(0, second.Users);
		}

		[Fact]
		public void LastScanIsCopiedWhileNewScansArrive()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			// 3000 single-centroid scans replace the last scan while another thread keeps taking
			// and disposing it. Every handle it gets must still read one centroid.
			var scans = Enumerable.Range(0, 3000).Select(i => new ScanBuilder().Header(0.01, i, 0, 0, 0, B, C).Centroid(445.12f, 100f).Build()).ToArray();
			Exception failure = null;
			bool done = false;
			var reader = new System.Threading.Thread(() =>
			{
				try
				{
					while (!done)
						using (var last = access.MsScanContainer.GetLastMsScan())
							if (last != null)
								Assert.Equal(1, last.CentroidCount);
				}
				catch (Exception ex)
				{
					// The failure is stored so the Assert.Null on the test thread reports it. An
					// exception left on the worker thread would not fail the test.
					failure = ex;
				}
			});
			reader.Start();
			foreach (var scan in scans)
				instrument.ScanDone(scan);
			done = true;
			reader.Join();
			access.Dispose();
			Assert.Null(failure);
			Assert.All(scans, scan => Assert.Equal(0, scan.Users));
		}

		// --- acquisition errors

		[Fact]
		public void ErrorLogArrivesWithTimeAndMessages()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			using (access)
			{
				var errors = new List<ErrorsArrivedEventArgs>();
				access.ErrorsArrived += (s, e) => errors.Add(e);
				// The messages are split on line breaks and blank lines are dropped. A log with
				// only a line break yields no messages, and the second scan raises no event, which
				// lets Single succeed.
				instrument.ScanDone(new ScanBuilder().Header(2.5, 1, 0, 0, 0, B, C).ErrorLog("Spray unstable\r\n\r\nVacuum low\n").Build());
				instrument.ScanDone(new ScanBuilder().Header(2.6, 2, 0, 0, 0, B, C).ErrorLog("\r\n").Build());
				// The error time is the scan's start time from the header.
				Assert.Equal(2.5, errors.Single().Time);
				Assert.Equal(new[] { "Spray unstable", "Vacuum low" }, errors.Single().Messages);
			}
		}

		// --- analog traces

		[Fact]
		public void AnalogTracePointsArriveOnBothChannels()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			using (access)
			{
				// The fields are time in minutes, the channel 0 value and the channel 1 value. 0.5
				// minutes gives the 30 seconds checked below.
				instrument.AnalogTraces("0.25;1.5;0.5");
				// LastValue is updated even before any handler is attached.
				Assert.Equal(0.5, access.GetAnalogTraceContainer(1).LastValue.Value);
				var points = new IAnalogTracePoint[2];
				access.GetAnalogTraceContainer(0).AnalogTracePointArrived += (s, e) => points[0] = e.TracePoint;
				access.GetAnalogTraceContainer(1).AnalogTracePointArrived += (s, e) => points[1] = e.TracePoint;
				instrument.AnalogTraces("0.5;3.25;0.75");
				Assert.Equal(3.25, points[0].Value);
				Assert.Equal(0.75, points[1].Value);
				Assert.Equal(TimeSpan.FromSeconds(30), points[1].Occurrence);
			}
		}

		// --- rules and error paths

		[Fact]
		public void AnalogTraceRaisesOnlyNewValidPoints()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			using (access)
			{
				int count = 0;
				access.GetAnalogTraceContainer(0).AnalogTracePointArrived += (s, e) => count++;
				instrument.AnalogTraces("0.5;3.25;0.75");
				instrument.AnalogTraces("0.5;3.25;0.8");
				instrument.AnalogTraces("0.6;;0.8");
				instrument.AnalogTraces("0;4;0.8");
				// Only the first line raises. The repeat at time 0.5, the empty channel 0 value
				// and the earlier time 0 are all expected to raise nothing on channel 0.
				Assert.Equal(1, count);
			}
		}

		[Fact]
		public void ScanWithoutHeaderGivesErrorsOfUnknownTimeOnly()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			using (access)
			{
				ErrorsArrivedEventArgs errors = null;
				access.ErrorsArrived += (s, e) => errors = e;
				instrument.ScanDone(new ScanBuilder().ErrorLog("Vacuum low").Build());
				// Without a header there is no start time, so the errors carry -1, and no scan
				// becomes the last one.
				Assert.Equal(-1.0, errors.Time);
				Assert.Null(access.MsScanContainer.GetLastMsScan());
			}
		}

		[Fact]
		public void StatusAndTuneDataCarryOverButTheTrailerDoesNot()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			using (access)
			{
				StartAcquisition(instrument);
				instrument.ScanDone(Scan().Build());
				// The second scan sets only a header, so any status or tune values it has must
				// come from the previous scan.
				using (var scan = Receive(instrument, access, new ScanBuilder().Header(1.6, 8, 0, 0, 0, B, C).Build()))
				{
					string value;
					Assert.True(scan.SpecificInformation.TryGetValue("Pressure", out value));
					Assert.Equal("0.5", value);
					Assert.True(scan.SpecificInformation.TryGetValue("LensMode", out value));
					// Trailer values belong to a single scan and are expected not to carry over.
					Assert.False(scan.SpecificInformation.TryGetValue("Injection", out value));
				}
			}
		}

		[Fact]
		public void ProfileEntryCountOtherThanCentroidCountIsMalformed()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			// Two centroids but only one profile entry (with six points) makes the profile
			// unusable. Each centroid's Profile is expected to be empty, and GetProfileData should
			// throw.
			var info = new ScanBuilder().Header(1.5, 7, 0, 0, 0, B, C)
				.Centroid(400f, 1f).Centroid(500f, 1f).Profile(1000, 0.5).ProfileEntry(4, 0f, 1f, 2f, 3f, 4f, 5f).Build();
			using (access)
			using (var scan = Receive(instrument, access, info))
			{
				var masses = new double[8];
				var intensities = new double[8];
				foreach (var centroid in scan.Centroids)
					Assert.Empty(centroid.Profile);
				Assert.Throws<InvalidOperationException>(() => scan.GetProfileData(ref masses, ref intensities));
			}
		}

		[Fact]
		public void ProfileDataNeedsArraysLargeEnough()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			using (access)
			using (var scan = Receive(instrument, access, Scan().Build()))
			{
				// A masses array of 3 is shorter than the 4 profile points, so an
				// ArgumentException is expected even though the intensities array is large enough.
				var masses = new double[3];
				var intensities = new double[4];
				Assert.Throws<ArgumentException>(() => scan.GetProfileData(ref masses, ref intensities));
			}
		}
	}
}
