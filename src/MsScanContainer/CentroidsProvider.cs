/*
 * Hands out centroid enumerators for a scan in either interface version while holding the scan
 * only through a weak reference, so the provider does not keep the scan alive.
 */
using System;
using System.Collections;
using System.Threading;
using Brimerel.Interfaces.InstrumentAccess_V1.MsScanContainer;
using Brimerel.Prometheus.FileIO;

namespace Brimerel.Prometheus.Access.MsScanContainer {
	/// <summary>Provides the access to peaks of centroid data format.</summary>
	internal class CentroidsProvider : System.Collections.Generic.IEnumerable<ICentroid>, System.Collections.Generic.IEnumerable<Interfaces.InstrumentAccess_V2.MsScanContainer.ICentroid> {
		private WeakReference m_parent;
		private RawScan m_rawScan;
		private double B, C;
		internal CentroidsProvider(MsScan parent, RawScan scan, double B, double C) {
			m_parent = new WeakReference(parent);
			m_rawScan = scan;
			this.B = B; this.C = C;
		}
		System.Collections.Generic.IEnumerator<ICentroid> System.Collections.Generic.IEnumerable<ICentroid>.GetEnumerator() {
			var parent = (m_parent.Target as MsScan);
			if (parent != null) {
				// The count is raised only for this check and restored in finally. An enumerator
				// is built only if the scan still had users before this call and is not disposed;
				// otherwise ObjectDisposedException is thrown. The new enumerator then adds its
				// own use.
				try {
					if (Interlocked.Increment(ref parent.UseCount) > 1 && !parent.Disposed) {
						return new CentroidsV1(new Centroids(parent, m_rawScan, B, C));
					}
				} finally {
					Interlocked.Decrement(ref parent.UseCount);
				}
			}
			throw new ObjectDisposedException("IScan");
		}
		public System.Collections.Generic.IEnumerator<Interfaces.InstrumentAccess_V2.MsScanContainer.ICentroid> GetEnumerator() {
			var parent = (m_parent.Target as MsScan);
			if (parent != null) {
				try {
					if (Interlocked.Increment(ref parent.UseCount) > 1 && !parent.Disposed) {
						return new Centroids(parent, m_rawScan, B, C);
					}
				} finally {
					Interlocked.Decrement(ref parent.UseCount);
				}
			}
			throw new ObjectDisposedException("IScan");
		}
		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
	}
}
