/*
 * Exposes a scan's common information as a name/value container. Names come from a
 * reflection-based table shared across the acquisition, and each lookup is resolved through a
 * provider that wraps this scan's event builder, statistics and helper objects. The source-aware
 * overloads let the container stand among several information sources while answering only for the
 * Common source.
 */
using System.Collections.Generic;
using Brimerel.Interfaces.InstrumentAccess_V1.MsScanContainer;
using Brimerel.Prometheus.FileIO.DataHeader;

namespace Brimerel.Prometheus.Access.MsScanContainer {
	/// <summary>Represents an information container based on reflection.</summary>
	internal class CommonProxy : IInfoContainer {
		private ReflectionBunch m_bunch;
		private ReflectionProvider m_provider;
		/// <summary>Initializes a new instance of the <see cref="CommonProxy"/> class.</summary>
		/// <param name="bunch">The bunch.</param>
		/// <param name="provider">The provider.</param>
		internal CommonProxy(ReflectionBunch bunch, ReflectionProvider provider) {
			m_bunch = bunch;
			m_provider = provider;
		}
		#region IInfoContainer Members
		/// <summary>Gets the names available in this instance.</summary>
		/// <value>The names.</value>
		public IEnumerable<string> Names {
			get { return m_bunch.ItemNames; }
		}
		/// <summary>Uses the specified key to fetch a formatted value as string that is associated with.</summary>		/// <param name="name">The key.</param>		/// <param name="value">The formatted value associated with <see cref="name"/>.</param>		/// <returns><code>true</code> if an entry for <paramref name="name"/> is available; otherwise, <code>false</code></returns>
		public bool TryGetValue(string name, out string value) {
			// Both the formatted and raw lookups pass this proxy's provider to the shared table,
			// so the same name can yield different values for different scans.
			return m_bunch.TryGetValue(name, m_provider, out value);
		}
		/// <summary>Uses the specified key to fetch the raw value that is associated with.</summary>
		/// <param name="name">The key.</param>
		/// <param name="value">The raw value associated with <see cref="name"/>.</param>
		/// <returns><code>true</code> if an entry for <paramref name="name"/> is available; otherwise, <code>false</code></returns>
		public bool TryGetRawValue(string name, out object value) {
			return m_bunch.TryGetRawValue(name, m_provider, out value);
		}
		/// <summary>Uses the specified key to fetch a formatted value as string that is associated with.</summary>
		/// <param name="name">The key.</param>
		/// <param name="value">The formatted value associated with <see cref="name"/>.</param>
		/// <param name="source">The source information expected as value.</param>
		/// <returns><code>true</code> if an entry for <paramref name="name"/> with exactly this information source value is available; otherwise, <code>false</code></returns>
		public bool TryGetValue(string name, out string value, ref MsScanInformationSource source) {
			// Only Common or Unknown are accepted as the requested source; a hit sets the source
			// to Common and a miss sets it to Unknown. Any other requested source returns false
			// with a null value and Unknown, without any lookup, so asking for Trailer here never
			// searches the table.
			if (source == MsScanInformationSource.Common || source == MsScanInformationSource.Unknown) {
				var result = this.TryGetValue(name, out value);
				source = result ? MsScanInformationSource.Common : MsScanInformationSource.Unknown;
				return result;
			} else {
				value = null;
				source = MsScanInformationSource.Unknown;
				return false;
			}
		}
		/// <summary>Uses the specified key to fetch the raw value that is associated with.</summary>
		/// <param name="name">The key.</param>
		/// <param name="value">The raw value associated with <see cref="name"/>.</param>
		/// <param name="source">The source information expected as value.</param>
		/// <returns><code>true</code> if an entry for <paramref name="name"/> with exactly this information source value is available; otherwise, <code>false</code></returns>
		public bool TryGetRawValue(string name, out object value, ref MsScanInformationSource source) {
			// Same source rule as the string overload, applied to the raw value lookup.
			if (source == MsScanInformationSource.Common || source == MsScanInformationSource.Unknown) {
				var result = this.TryGetRawValue(name, out value);
				source = result ? MsScanInformationSource.Common : MsScanInformationSource.Unknown;
				return result;
			} else {
				value = null;
				source = MsScanInformationSource.Unknown;
				return false;
			}
		}
		#endregion
	}
}
