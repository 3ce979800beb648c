/*
 * Declares the scan stream contract. An IMsScanContainer raises MsScanArrived with args that hand
 * out IMsScan handles carrying centroids, profile, noise band and two information containers, and
 * it brackets a stream with AcquisitionStreamOpening and AcquisitionStreamClosing. A second
 * namespace extends centroids and scans with a resolution, and a third declares analog trace
 * channels and their points.
 */
using System;
using System.Collections.Generic;

namespace Brimerel.Interfaces.InstrumentAccess_V1.MsScanContainer
{
	public enum MsScanInformationSource
	{
		None = 0,
		Unknown = 1,
		Common = 2,
		Trailer = 3,
		TuneData = 4,
		Status = 5,
		Constant = 6,
		/// <summary>
		/// An alias: Cached and Constant are both 6.
		/// </summary>
		Cached = Constant,
	}

	public interface IInfoContainer
	{
		IEnumerable<string> Names { get; }
		bool TryGetValue(string name, out string value);
		bool TryGetRawValue(string name, out object value);
		/// <summary>
		/// The source is passed by ref, so the caller must set it before the call and may find it
		/// changed afterwards.
		/// </summary>
		bool TryGetValue(string name, out string value, ref MsScanInformationSource source);
		bool TryGetRawValue(string name, out object value, ref MsScanInformationSource source);
	}

	public interface IMassIntensity
	{
		double Mz { get; }
		double Intensity { get; }
	}

	public interface INoiseNode : IMassIntensity
	{
		double? Baseline { get; }
	}

	public interface ICentroid : IMassIntensity
	{
		bool? IsExceptional { get; }
		bool? IsReferenced { get; }
		bool? IsMerged { get; }
		bool? IsFragmented { get; }
		bool? IsMonoisotopic { get; }
		int? Charge { get; }
		IMassIntensity[] Profile { get; }
	}

	public interface IMsScan : IDisposable
	{
		bool GetSpectrum(out IntPtr data, out long size, out int spectrumType);
		string DetectorName { get; }
		IInfoContainer CommonInformation { get; }
		IInfoContainer SpecificInformation { get; }
		bool AdditiveNoise { get; }
		IEnumerable<INoiseNode> NoiseBand { get; }
		bool HasCentroidInformation { get; }
		int? CentroidCount { get; }
		IEnumerable<ICentroid> Centroids { get; }
		bool HasProfileInformation { get; }
		int? ProfileCount { get; }
		/// <summary>
		/// Both arrays are passed by ref, so the call may fill the caller's arrays or replace them
		/// with new ones.
		/// </summary>
		void GetProfileData(ref double[] masses, ref double[] intensities);
	}

	public abstract class MsScanEventArgs : EventArgs
	{
		/// <summary>Each call returns a new scan handle that the caller disposes.</summary>
		public abstract IMsScan GetScan();
	}

	public abstract class MsAcquisitionOpeningEventArgs : EventArgs
	{
		/// <summary>The acquisition's constant values.</summary>
		public IInfoContainer SpecificInformation { get; protected set; }
	}

	public interface IMsScanContainer
	{
		string DetectorClass { get; }
		IMsScan GetLastMsScan();
		event EventHandler<MsScanEventArgs> MsScanArrived;
		event EventHandler<MsAcquisitionOpeningEventArgs> AcquisitionStreamOpening;
		event EventHandler AcquisitionStreamClosing;
	}
}

namespace Brimerel.Interfaces.InstrumentAccess_V2.MsScanContainer
{
	public interface ICentroid : InstrumentAccess_V1.MsScanContainer.ICentroid
	{
		double? Resolution { get; }
	}

	public interface IMsScan : InstrumentAccess_V1.MsScanContainer.IMsScan
	{
		/// <summary>
		/// Hides the base Centroids with the resolution-bearing centroid type; since
		/// IEnumerable&lt;T&gt; is covariant, the same sequence also serves as the base sequence.
		/// </summary>
		new IEnumerable<ICentroid> Centroids { get; }
	}
}

namespace Brimerel.Interfaces.InstrumentAccess_V1.AnalogTraceContainer
{
	public interface IAnalogTracePoint
	{
		double Value { get; }
		TimeSpan Occurrence { get; }
	}

	public abstract class AnalogTracePointEventArgs : EventArgs
	{
		public IAnalogTracePoint TracePoint { get; protected set; }
	}

	public interface IAnalogTraceContainer
	{
		string DetectorClass { get; }
		double Minimum { get; }
		double Maximum { get; }
		double? UpdateFrequencyHz { get; }
		IAnalogTracePoint LastValue { get; }
		event EventHandler<AnalogTracePointEventArgs> AnalogTracePointArrived;
	}
}
