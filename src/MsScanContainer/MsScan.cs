/*
 * Presents one scan held in shared memory through the scan interface. The constructor registers as
 * a user of the shared scan, builds the instrument-specific container from the status, trailer and
 * tune data chunks, and parses the scan header. That yields the mass calibration coefficients B
 * and C and the common information container. Centroid, noise and profile access read native
 * memory on demand and depend on the shared scan that Dispose releases. UseCount tracks open
 * centroid enumerators, and the last of them disposes the scan.
 */
using System;
using Brimerel.Prometheus.Data.SharedMemory;
using Brimerel.Prometheus.FileIO;
using Brimerel.Prometheus.FileIO.DataHeader;
using Brimerel.Prometheus.IoWrapper;

namespace Brimerel.Prometheus.Access.MsScanContainer {
	/// <summary>Wraps the complex behaviour of retrieving specific bunches and the native scan data.</summary>
	/// <remarks>
	/// This observed scan is not thread-safe by design.
	/// There are some operations within this provider that are writing as shared resource and they are
	/// in no way checked if another thread reads on the read the same time. E.g., caching access to native
	/// memory of the scan.
	/// </remarks>
	internal class MsScan : Interfaces.InstrumentAccess_V2.MsScanContainer.IMsScan {
		private ScanInfo m_scan;
		private AcquisitionInfoContainer m_acquisitionInfoContainer;
		private CommonProxy m_commonProxy;
		private SpecificProxy m_specificProxy;
		private RawScan m_rawScan;
		private double B, C;
		private int m_disposed;
		internal MsScan(ScanInfo scan, AcquisitionInfoContainer acquisitionInfoContainer) {
			m_scan = scan; m_scan.IncrementUsers();
			m_acquisitionInfoContainer = acquisitionInfoContainer;
			if (m_acquisitionInfoContainer != null) {
				DataProvider statusProvider, trailerProvider, tuneDataProvider;
				if (m_scan == null) {
					// Without a scan, the last stored status and tune data providers are reused
					// and the trailer is empty; an empty provider has a zero address and size 0.
					statusProvider = acquisitionInfoContainer.StatusProviderBackup ?? new DataProvider(IntPtr.Zero, 0);
					trailerProvider = new DataProvider(IntPtr.Zero, 0);
					tuneDataProvider = acquisitionInfoContainer.TuneDataProviderBackup ?? new DataProvider(IntPtr.Zero, 0);
				} else {
					// A scan carrying a status log or tune data chunk refreshes the backup on the
					// shared container, so later scans lacking that chunk use this one's data.
					// Otherwise the backup is used as it stands, which is null if no earlier scan
					// had the chunk.
					if (m_scan.Chunks.StatusLog.Exists) {
						statusProvider = new DataProvider(m_scan.Chunks.StatusLog.DataAddress(m_scan.SharedMemory), m_scan.Chunks.StatusLog.IntSize);
						acquisitionInfoContainer.StatusProviderBackup = new DataProvider(statusProvider);
					} else statusProvider = acquisitionInfoContainer.StatusProviderBackup;
					if (m_scan.Chunks.TuneData.Exists) {
						tuneDataProvider = new DataProvider(m_scan.Chunks.TuneData.DataAddress(m_scan.SharedMemory), m_scan.Chunks.TuneData.IntSize);
						acquisitionInfoContainer.TuneDataProviderBackup = new DataProvider(tuneDataProvider);
					} else tuneDataProvider = acquisitionInfoContainer.TuneDataProviderBackup;
					// The trailer always comes from the current scan, never from a backup.
					trailerProvider = new DataProvider(m_scan.Chunks.Trailer.DataAddress(m_scan.SharedMemory), m_scan.Chunks.Trailer.IntSize);
				}
				m_specificProxy = new SpecificProxy(m_acquisitionInfoContainer, statusProvider, trailerProvider, tuneDataProvider);
			}
			IwScanEventBuilder eventBuilderWrapper;
			IwScanStatistics statsWrapper;
			ScanHelper scanHelper;
			m_acquisitionInfoContainer.ScanInfoParser.Scan(m_scan.SharedMemory, m_scan.Chunks.Header, out eventBuilderWrapper, out statsWrapper, out scanHelper);
			// Calibration coefficients 3 and 4 become B and C. Every centroid enumerator receives
			// them, and GetProfileData uses them as mass = B / f² + C / f⁴.
			B = eventBuilderWrapper.GetMassCalibrator(3);
			C = eventBuilderWrapper.GetMassCalibrator(4);
			m_commonProxy = new CommonProxy(m_acquisitionInfoContainer.FileIoBunch, new ReflectionProvider(
				eventBuilderWrapper, statsWrapper, scanHelper));
			m_rawScan = new RawScan(m_scan.SharedMemory, m_scan.Chunks.Scan);
			// FillInfo with the statistics and event builder wrappers is called only when Analyze
			// returns null.
			if (m_rawScan.Analyze() == null) {
				m_rawScan.FillInfo(statsWrapper, eventBuilderWrapper);
			}
		}
		/// <summary>
		/// The finalizer marks the scan disposed but releases nothing; only Dispose(true)
		/// decrements the shared scan's users and drops the references.
		/// </summary>
		~MsScan() {
			System.Threading.Interlocked.Exchange(ref m_disposed, 1);
			this.Dispose(false);
		}
		protected virtual void Dispose(bool disposeEvenManagedStuff) {
			if (disposeEvenManagedStuff) {
				if (m_scan != null) {
					try {
						m_scan.DecrementUsers();
					} catch { }
					m_scan = null;
				}
				m_specificProxy = null;
				m_rawScan = null;
				m_commonProxy = null;
				m_acquisitionInfoContainer = null;
			}
		}
		public bool Disposed { get { return m_disposed != 0; } }
		public void Dispose() {
			// Interlocked.Exchange makes the body run once, even across repeated or concurrent
			// calls.
			var value = System.Threading.Interlocked.Exchange(ref m_disposed, 1);
			if (value == 1) return;
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Raised by each centroid enumerator and lowered when it is disposed; the enumerator that
		/// brings it to zero also disposes this scan.
		/// </summary>
		internal int UseCount;
		#region IScan Members
		/// <summary>Gets raw data that are securely hold until this instance gets disposed.</summary>
		/// <param name="data">Gets the pointer to the raw data.</param>
		/// <param name="size">The size of the raw data given by <paramref name="data"/>.</param>
		/// <param name="spectrumType">Type of the spectrum. No valid value if return value is false.</param>
		/// <returns><code>true</code> if data available. Otherwise, <code>false</code></returns>
		[CLSCompliant(false)]
		public bool GetSpectrum(out IntPtr data, out long size, out int spectrumType) {
			var chunk = m_scan.Chunks.Scan;
			// The spectrum type is set even when the scan chunk is missing; the returned pointer
			// addresses shared memory held by this instance.
			spectrumType = m_rawScan.ScanType;
			if (chunk.Exists) {
				data = chunk.DataAddress(m_scan.SharedMemory);
				size = chunk.LongSize;
				return true;
			}
			data = IntPtr.Zero;
			size = 0;
			return false;
		}
		public string DetectorName { get { return "Orbitrap"; } }
		/// <summary>Gets the information container about common data.</summary>
		/// <value>The common information.</value>
		public Interfaces.InstrumentAccess_V1.MsScanContainer.IInfoContainer CommonInformation { get { return m_commonProxy; } }
		/// <summary>Gets the information container about instrument specific data.</summary>
		/// <value>The specific information.</value>
		/// <remarks><see cref="SpecificInfoTags"/> give you a list of valid key names that can be resolved.</remarks>
		public Interfaces.InstrumentAccess_V1.MsScanContainer.IInfoContainer SpecificInformation { get { return m_specificProxy; } }
		/// <summary>Gets a value indicating whether this instance has additive noise.</summary>
		/// <value><code>true</code> if [additive noise] is set; otherwise, <code>false</code>.</value>
		public bool AdditiveNoise {
			get { return false; }
		}
		/// <summary>Gets the noise band.</summary>
		/// <value>The noise band.</value>
		public System.Collections.Generic.IEnumerable<Interfaces.InstrumentAccess_V1.MsScanContainer.INoiseNode> NoiseBand {
			get { return new NoiseBandProvider(this, m_rawScan); }
		}

		/// <summary>Gets a value indicating whether this instance has centroid information.</summary>
		/// <value><code>true</code> if this instance has centroid information; otherwise, <code>false</code>.</value>
		public bool HasCentroidInformation { get { return true; } }

		/// <summary>Gets the number of centroids.</summary>
		/// <value>The centroid count.</value>
		public int? CentroidCount {
			get {
				if (m_rawScan == null)
					return null;
				// A count word plus two words per peak, so 7 words give 3 centroids.
				return (m_rawScan.CentroidWords - 1) / 2;
			}
		}
		/// <summary>Gets the centroid information.</summary>
		/// <value>The centroids.</value>
		System.Collections.Generic.IEnumerable<Interfaces.InstrumentAccess_V1.MsScanContainer.ICentroid> Interfaces.InstrumentAccess_V1.MsScanContainer.IMsScan.Centroids { get { return new CentroidsProvider(this, m_rawScan, B, C); } }
		public System.Collections.Generic.IEnumerable<Interfaces.InstrumentAccess_V2.MsScanContainer.ICentroid> Centroids { get { return new CentroidsProvider(this, m_rawScan, B, C); } }
		/// <summary>Gets a value indicating whether this instance has profile information.</summary>
		/// <value><code>true</code> if this instance has profile information; otherwise, <code>false</code>.</value>
		public bool HasProfileInformation { get { return m_rawScan != null && m_rawScan.ProfileWords > 0; } }

		/// <summary>Gets the number of profile entries.</summary>
		/// <value>The profile count.</value>
		public int? ProfileCount {
			get {
				if (m_rawScan == null)
					return null;
				if (m_rawScan.ProfileWords <= 0)
					return 0;
				var centroidCount = this.CentroidCount.Value;
				// Each centroid's profile entry costs 2 header words, or 3 when bit 0x80 of the
				// default feature enables sub-section offsets, and the section header takes 6
				// more. The rest are profile points: 3 centroids without offsets and 22 profile
				// words give 22 − 6 − 6 = 10 points.
				centroidCount *= ((m_rawScan.DefaultFeature & 0x00000080) != 0) ? 3 : 2;
				return (m_rawScan.ProfileWords - 6) - centroidCount;
			}
		}

		/// <summary>Access to the profile data as information section.</summary>
		/// <param name="masses">The target array to fill the masses data into.</param>
		/// <param name="intensities">The target array to fill the intensities data into.</param>
		/// <remarks>
		/// Length of <paramref name="masses"/> and <paramref name="intensities"/> might not be the same,
		/// if an internal error occurs. The caller needs to deal with that.
		/// </remarks>
		/// <exception cref="System.InvalidOperationException">Pieces of information are missing to fulfil the request. The scan may be malformed.</exception>
		/// <exception cref="System.ArgumentException">Target array size is less than needed.</exception>
		public unsafe void GetProfileData(ref double[] masses, ref double[] intensities) {
			// A null count, meaning no raw scan, becomes -1 and is rejected; zero points return
			// without touching the arrays.
			var profileCount = this.ProfileCount ?? -1;
			if (profileCount < 0)
				throw new InvalidOperationException("Pieces of information are missing to fulfil the request. The scan may be malformed.");
			if (profileCount == 0)
				return;
			// Both arrays must hold at least the point count; they are filled from index 0 in
			// entry order and never resized.
			if (profileCount > masses.Length || profileCount > intensities.Length)
				throw new ArgumentException("Target array size is less than needed.");
			var runner = (int*)m_rawScan.ProfileSection;
			var end = runner + m_rawScan.ProfileWords;
			var subSectionOffsetEnabled = (m_rawScan.DefaultFeature & 0x00000080) != 0;
			long headerWords = subSectionOffsetEnabled ? 3 : 2;
			var dataStepping = 0.0;
			var zeroFrequency = 0.0;
			var insertIndex = 0;
			var centroidCount = this.CentroidCount ?? 0;
			if ((IntPtr)runner != IntPtr.Zero && m_rawScan.ProfileWords > 0) {
				zeroFrequency = *(double*)runner;
				dataStepping = *(double*)(runner + 2);
				runner += 4;
				// The entry count after the two doubles must equal the centroid count; one more
				// word is then skipped to reach the first entry.
				if (*runner != centroidCount)
					throw new InvalidOperationException("The scan is be malformed.");
				runner += 2;
				for (int i = 0; i < centroidCount; i++) {
					// Each entry is checked before it is read: its header must fit and its point
					// count must not exceed the words left, otherwise InvalidOperationException is
					// thrown.
					if (end - runner < headerWords)
						throw new InvalidOperationException("The scan is be malformed.");
					var dataStart = *runner; runner++;
					var dataPeaks = *runner; runner++;
					var dataSO = 0.0;
					if (subSectionOffsetEnabled) {
						dataSO = *(float*)runner;
						runner++;
					}
					if (dataPeaks < 0 || dataPeaks > end - runner)
						throw new InvalidOperationException("The scan is be malformed.");
					// Point k of an entry has f = zero frequency + stepping × (start + k) and mass
					// = B / f² + C / f⁴ + offset. For example, zero frequency 100, stepping 2 and
					// start 5 give f = 110 for the first point and 112 for the next.
					var frequency = (zeroFrequency + dataStepping * (dataStart));
					for (float intensity; dataPeaks-- > 0; ) {
						intensity = *(float*)runner; ++runner;

						var frequencySquared = frequency * frequency;
						var mass64 = this.B / frequencySquared;
						mass64 += this.C / (frequencySquared * frequencySquared);
						mass64 += dataSO;

						masses[insertIndex] = mass64;
						intensities[insertIndex] = intensity;
						insertIndex++;

						frequency += dataStepping;
					}
				}
			}
		}
		#endregion
	}
}
