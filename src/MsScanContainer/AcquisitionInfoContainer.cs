/*
 * Parses an acquisition's start information once into lookup tables that every scan of that
 * acquisition shares. These are a constant table from the init string, plus tune data, trailer and
 * status log tables built by the data header parser. A name-to-source map records which table each
 * item name comes from. With no start information, every table is empty and a placeholder info
 * object is stored. Scans also leave their last status and tune data providers here, so later
 * scans that lack those chunks can reuse them.
 */
using Brimerel.Interfaces.InstrumentAccess_V1.MsScanContainer;
using Brimerel.Prometheus.FileIO;
using Brimerel.Prometheus.FileIO.DataHeader;
using Brimerel.Prometheus.Manager.Cmd.Net;
using System.Collections.Generic;
namespace Brimerel.Prometheus.Access.MsScanContainer {
	/// <summary>Container class to store parser level information about an acquisition.</summary>
	internal class AcquisitionInfoContainer {
		/// <summary>Initializes a new instance of the <see cref="AcquisitionInfoContainer"/> class.</summary>
		/// <param name="parser">The parser.</param>
		/// <param name="info">The info.</param>
		internal AcquisitionInfoContainer(ScanInfoParser parser, StartAcquisitionInfo info) {
			this.ScanInfoParser = parser;
			this.FileIoBunch = new ReflectionBunch();
			if (info != null) {
				ConstantBunch bunch;
				string name;
				// Without an explicit true file name, the init string is parsed once only to read
				// its RawFileName entry, and RawFile.TrueFileNameOf derives the name from it; a
				// null init string is treated as empty here.
				if (info.TrueFileName == null) {
					ConstantBunch.Scan(info.InitString ?? "", out bunch);
					string fileName;
					bunch.TryGetValue("RawFileName", null, out fileName);
					name = RawFile.TrueFileNameOf(fileName);
				} else name = info.TrueFileName;
				// The init string is parsed again with a TrueFileName line appended, so the
				// constant table always holds that entry however the name was found.
				ConstantBunch.Scan(info.InitString + "\nTrueFileName=" + name, out bunch);
				this.ConstantBunch = bunch;
				this.AcquisitionInfo = info;
				DataItemBunch tuneDataBunch, trailerBunch, statusBunch;
				DataHeaderParser.Scan(info.TuneData, out tuneDataBunch);
				DataHeaderParser.Scan(info.Trailer, out trailerBunch);
				DataHeaderParser.Scan(info.StatusLog, out statusBunch);
				this.TuneDataBunch = tuneDataBunch;
				this.TrailerBunch = trailerBunch;
				this.StatusBunch = statusBunch;
			} else {
				this.ConstantBunch = new ConstantBunch();
				// Placeholder with -1 as first argument and every other part null, so
				// AcquisitionInfo is never null.
				this.AcquisitionInfo = new StartAcquisitionInfo(-1, null, null, null, null, null);
				this.TuneDataBunch = new DataItemBunch();
				this.TrailerBunch = new DataItemBunch();
				this.StatusBunch = new DataItemBunch();
			}
			// Later Add calls overwrite earlier ones, so a name found in several tables maps to
			// the last one added: Trailer beats Status, Status beats TuneData, TuneData beats
			// Constant. For example, a name present in both the constant and trailer tables maps to
			// Trailer.
			this.Bunches = new Dictionary<string, MsScanInformationSource>();
			this.Add(this.Bunches, this.ConstantBunch.ItemNames, MsScanInformationSource.Constant);
			this.Add(this.Bunches, this.TuneDataBunch.ItemNames, MsScanInformationSource.TuneData);
			this.Add(this.Bunches, this.StatusBunch.ItemNames, MsScanInformationSource.Status);
			this.Add(this.Bunches, this.TrailerBunch.ItemNames, MsScanInformationSource.Trailer);
		}
		/// <summary>Adds the specified bunches.</summary>
		/// <param name="bunches">The bunches.</param>
		/// <param name="names">The names.</param>
		/// <param name="source">The source.</param>
		private void Add(Dictionary<string, MsScanInformationSource> bunches, ICollection<string> names, MsScanInformationSource source) {
			foreach (var name in names) {
				bunches[name] = source;
			}
		}
		/// <summary>Gets the acquisition information handled by this instance.</summary>
		/// <value>The acquisition information.</value>
		internal StartAcquisitionInfo AcquisitionInfo {
			get;
			private set;
		}

		/// <summary>Gets the bunch of the trailer of experiment.</summary>
		/// <value>The trailer bunch.</value>
		internal DataItemBunch TrailerBunch {
			get;
			private set;
		}

		/// <summary>Gets the bunch of tune data of experiment.</summary>
		/// <value>The tune data bunch.</value>
		internal DataItemBunch TuneDataBunch {
			get;
			private set;
		}

		/// <summary>Gets the bunch of the status log of experiment.</summary>
		/// <value>The status bunch.</value>
		internal DataItemBunch StatusBunch {
			get;
			private set;
		}

		/// <summary>Gets the constant bunch of experiment.</summary>
		/// <value>The constant bunch.</value>
		internal ConstantBunch ConstantBunch {
			get;
			private set;
		}

		/// <summary>Gets the reflection bunch of the file io.</summary>
		/// <value>The file io bunch.</value>
		internal ReflectionBunch FileIoBunch {
			get;
			private set;
		}

		/// <summary>Gets the scan information parser.</summary>
		/// <value>The scan information parser.</value>
		internal ScanInfoParser ScanInfoParser {
			get;
			private set;
		}

		/// <summary>A collection of information about the description of scan (Data extracted from the acquisition).</summary>
		/// <value>The acquisition bunch.</value>
		internal Dictionary<string, MsScanInformationSource> Bunches {
			get;
			private set;
		}

		/// <summary>Gets or sets the status provider from the last valid data provider.</summary>
		/// <value>The status provider back up.</value>
		internal DataProvider StatusProviderBackup {
			get;
			set;
		}

		/// <summary>Gets or sets the tune data provider from the last valid data provider.</summary>
		/// <value>The tune data provider back up.</value>
		internal DataProvider TuneDataProviderBackup {
			get;
			set;
		}
	}
}
