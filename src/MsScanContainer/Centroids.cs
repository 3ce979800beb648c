/*
 * Walks a scan's centroid peaks straight from native memory, yielding per peak its mass and
 * intensity pair, a feature word, an optional resolution and a pointer to its profile entry. The
 * constructor reads the section headers and sets running pointers into the profile and expansion
 * sections, and MoveNext advances the centroid index and those pointers in lockstep. Each
 * enumerator is one user of its parent scan and disposes the scan when it is the last user. The V1
 * wrapper forwards every call to the same enumerator.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;
using Brimerel.Interfaces.InstrumentAccess_V2.MsScanContainer;
using Brimerel.Prometheus.FileIO;

namespace Brimerel.Prometheus.Access.MsScanContainer {
	internal class Centroids : System.Collections.Generic.IEnumerator<ICentroid> {
		private int m_disposed;
		private MsScan m_parent;
		private IntPtr m_centroidSection;
		private IntPtr m_profileSection;
		private IntPtr m_featureSection;
		private uint m_defaultFeature;
		private int m_featureElements;
		private int m_centroidElements;
		private ICentroid m_current;
		private uint m_currentFeature = UInt32.MaxValue;
		private int m_featureIndex = -1;
		private int m_centroidIndex = -1;
		private unsafe int* m_profileRunner = null;
		private unsafe int* m_profileEnd = null;
		private unsafe float* m_resolutionRunner = null;
		internal unsafe Centroids(MsScan parent, RawScan scan, double B, double C) {
			m_parent = parent;
			// Every enumerator counts as one user of the scan; Dispose(true) undoes this and
			// disposes the scan when the count reaches zero.
			Interlocked.Increment(ref m_parent.UseCount);
			var profileInfo = new ProfileInfoData();
			profileInfo.B = B;
			profileInfo.C = C;
			m_centroidSection = scan.CentroidSection;
			m_profileSection = scan.ProfileSection;
			m_featureSection = scan.FeatureSection;
			m_featureElements = scan.FeatureWords;
			m_defaultFeature = scan.DefaultFeature;
			if (m_centroidSection == IntPtr.Zero || scan.CentroidWords == 0) {
				m_centroidElements = 0;
			} else {
				// The centroid section is an int32 count followed by two floats per peak, so its
				// word count must equal 2 × count + 1; for example, 3 peaks need 7 words. Any
				// mismatch yields no centroids.
				m_centroidElements = Marshal.ReadInt32(m_centroidSection);
				if (m_centroidElements * 2 + 1 != scan.CentroidWords)
					m_centroidElements = 0;
				// The profile header is six words: two doubles (frequency and stepping), then an
				// entry count that must match the centroid count or the profile pointer stays
				// null, then one word that is skipped.
				if (m_profileSection != IntPtr.Zero && scan.ProfileWords >= 6) {
					m_profileRunner = (int*)m_profileSection;
					m_profileEnd = m_profileRunner + scan.ProfileWords;
					profileInfo.SubSectionOffsetEnabled = (scan.DefaultFeature & 0x00000080) != 0;
					profileInfo.Frequency = *(double*)m_profileRunner;
					profileInfo.Stepping = *(double*)(m_profileRunner + 2);
					m_profileRunner += 4;
					if (*m_profileRunner++ != m_centroidElements)
						m_profileRunner = null;
					else m_profileRunner++;
				}
				// Resolutions are read only when the expansion section holds one leading word plus
				// one float per centroid and the low byte of that leading word equals 1; with 3
				// peaks that means 4 expansion words.
				if (scan.ExpansionWords > 0 && (scan.ExpansionWords - 1) * 2 == scan.CentroidWords - 1 &&
					scan.ExpansionSection != IntPtr.Zero && (*(uint*)scan.ExpansionSection & 0x000000ff) == 1) {
					m_resolutionRunner = (float*)scan.ExpansionSection;
					m_resolutionRunner++;
				}
			}
			this.ProfileInfo = profileInfo;
			LoadNextFeature();
		}
		/// <summary>
		/// The finalizer only lowers the parent's use count and never disposes the parent.
		/// </summary>
		~Centroids() {
			Interlocked.Exchange(ref m_disposed, 1);
			this.Dispose(false);
		}
		protected virtual void Dispose(bool disposeEvenManagedStuff) {
			if (m_parent != null) {
				int useCount = Interlocked.Decrement(ref m_parent.UseCount);
				if (disposeEvenManagedStuff) {
					if (useCount == 0)
						try {
							m_parent.Dispose();
						} catch { }
					m_parent = null;
				}
			}
			m_current = null;
		}
		public bool Disposed { get { return m_disposed != 0; } }
		public void Dispose() {
			var value = Interlocked.Exchange(ref m_disposed, 1);
			if (value == 1) return;
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		internal int Elements { get { return m_centroidElements; } }
		public ProfileInfoData ProfileInfo {
			get;
			private set;
		}

		public ICentroid Current {
			get {
				if (Disposed) throw new ObjectDisposedException("IEnumerator<IPeak>");
				if (m_current == null) throw new InvalidOperationException("Enumerator not used in the proper way");
				return m_current;
			}
		}
		object IEnumerator.Current { get { return Current; } }
		private unsafe bool ProfileEntryFits() {
			// An entry is a start word and a point count, plus an offset word when sub-section
			// offsets are on; it fits only if its header and all of its points lie before the
			// section end.
			long headerWords = this.ProfileInfo.SubSectionOffsetEnabled ? 3 : 2;
			long available = m_profileEnd - m_profileRunner;
			if (available < headerWords)
				return false;
			var dataPeaks = *(m_profileRunner + 1);
			return dataPeaks >= 0 && dataPeaks <= available - headerWords;
		}
		private void LoadNextFeature() {
			// Feature entries are 4-byte words read in order; past the last one, the index is
			// stepped back and the sentinel is loaded, so further calls stay at the end.
			if (++m_featureIndex < m_featureElements)
				m_currentFeature = (uint)Marshal.ReadInt32(m_featureSection, m_featureIndex * 4);
			else {
				m_featureIndex--;
				m_currentFeature = UInt32.MaxValue;
			}
		}
		public unsafe bool MoveNext() {
			if (++m_centroidIndex < m_centroidElements) {
				var data = new Single[2];
				Marshal.Copy((IntPtr)((long)m_centroidSection + 4 * (1 + 2 * m_centroidIndex)), data, 0, 2);
				// The low 18 bits of a feature word give the centroid index it applies to. The
				// list advances one entry once that index falls behind, and a centroid with no
				// matching entry gets the default feature.
				var nextFeature = (int)(m_currentFeature & 0x0003FFFF);
				if (nextFeature < m_centroidIndex) {
					LoadNextFeature();
					nextFeature = (int)(m_currentFeature & 0x0003FFFF);
				}
				var feature = (nextFeature == m_centroidIndex) ? m_currentFeature : m_defaultFeature;
				var resolution = 0.0f;
				if ((IntPtr)m_resolutionRunner != IntPtr.Zero) {
					resolution = *m_resolutionRunner;
					m_resolutionRunner++;
				}

				// Once an entry does not fit, profile data is dropped for this centroid and every
				// later one.
				if ((IntPtr)m_profileRunner != IntPtr.Zero && !ProfileEntryFits())
					m_profileRunner = null;

				m_current = new Centroid(data[0], data[1], feature, this, m_profileRunner, resolution);
				if (m_centroidIndex < m_centroidElements && (IntPtr)m_profileRunner != IntPtr.Zero) {
					// Skip this entry's header and points so the pointer sits on the next
					// centroid's entry; for example, 5 points with offsets enabled moves it 8
					// words.
					var dataPeaks = *(m_profileRunner + 1);
					m_profileRunner += 2 + dataPeaks;
					if (this.ProfileInfo.SubSectionOffsetEnabled)
						m_profileRunner++;
				}
				return true;
			}
			// Step the index back so that repeated calls past the end keep returning false.
			m_centroidIndex--;
			return false;
		}
		public void Reset() {
			throw new NotSupportedException("Reset for IEnumerator<ICentroid> is not supported");
		}
	}
	internal class CentroidsV1 : System.Collections.Generic.IEnumerator<Interfaces.InstrumentAccess_V1.MsScanContainer.ICentroid> {
		private Centroids m_master;

		internal CentroidsV1(Centroids master) {
			m_master = master;
		}
		#region IEnumerator<ICentroid>      Members

		public void Dispose() {
			this.m_master.Dispose();
		}

		public Interfaces.InstrumentAccess_V1.MsScanContainer.ICentroid Current {
			get { return this.m_master.Current; }
		}

		#endregion

		#region IEnumerator                 Members

		object IEnumerator.Current {
			get { return this.m_master.Current; }
		}

		public bool MoveNext() {
			return this.m_master.MoveNext();
		}

		public void Reset() {
			this.m_master.Reset();
		}

		#endregion
	}
}
