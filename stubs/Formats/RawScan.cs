/*
 * Stand-in for the instrument software's scan data and scan header formats and the objects the
 * header is read into. All numbers are little-endian.
 * Scan data chunk: int scan type, uint default feature, then five sections in the order centroid,
 * feature, expansion, profile, noise; each is an int word count followed by that many 4-byte
 * words. Centroid: int peak count, then m/z and intensity floats per peak. Feature: one word per
 * featured peak (charge in the top byte, flags 0x100000..0x800000, peak index in the low 18
 * bits). Expansion: a word whose low byte is 1, then one resolution float per peak. Profile: the
 * doubles frequency and stepping, an int entry count, one unused word, then per peak an int
 * start step, an int point count, a float mass offset when default feature bit 0x80 is set, and
 * the points' intensity floats. Noise: m/z, intensity and baseline floats per node.
 * Scan header chunk: double start time, int scan number, int calibrator count, the calibrator
 * doubles.
 */
using System;
using System.Runtime.InteropServices;
using Brimerel.Prometheus.Data.SharedMemory;
using Brimerel.Prometheus.IO;
using Brimerel.Prometheus.IoWrapper;

namespace Brimerel.Prometheus.IoWrapper
{
	/// <summary>The scan event: its start time and mass calibration.</summary>
	public class IwScanEventBuilder
	{
		private readonly double[] m_massCalibrators;

		internal IwScanEventBuilder(double startTime, double[] massCalibrators)
		{
			StartTime = startTime;
			m_massCalibrators = massCalibrators;
		}

		/// <summary>The scan's start in minutes.</summary>
		public double StartTime { get; private set; }

		public double GetMassCalibrator(int index)
		{
			return m_massCalibrators[index];
		}
	}

	/// <summary>The scan's statistics, taken from its centroids.</summary>
	public class IwScanStatistics
	{
		/// <summary>The total intensity of the centroids.</summary>
		public double Tic { get; internal set; }

		public double BasePeakMass { get; internal set; }
	}

	public class ScanHelper
	{
		internal ScanHelper(int scanNumber)
		{
			ScanNumber = scanNumber;
		}

		public int ScanNumber { get; private set; }
	}
}

namespace Brimerel.Prometheus.FileIO
{
	/// <summary>Reads the scan header chunk.</summary>
	public class ScanInfoParser
	{
		public void Scan(MemoryBlock memory, Chunk header, out IwScanEventBuilder eventBuilder, out IwScanStatistics stats, out ScanHelper helper)
		{
			IntPtr data = header.DataAddress(memory);
			int count = header.IntSize < 16 ? -1 : Marshal.ReadInt32(data, 12);
			if (count < 0 || 16 + 8L * count > header.IntSize)
				throw new FormatException("The scan header is malformed.");
			var calibrators = new double[count];
			Marshal.Copy(data + 16, calibrators, 0, count);
			eventBuilder = new IwScanEventBuilder(BitConverter.Int64BitsToDouble(Marshal.ReadInt64(data)), calibrators);
			stats = new IwScanStatistics();
			helper = new ScanHelper(Marshal.ReadInt32(data, 8));
		}
	}

	/// <summary>The sections of a scan data chunk.</summary>
	public class RawScan
	{
		private readonly string m_error;

		public RawScan(MemoryBlock memory, Chunk chunk)
		{
			IntPtr data = chunk.DataAddress(memory);
			int size = chunk.IntSize;
			if (!chunk.Exists || size < 8)
			{
				m_error = "The scan has no data.";
				return;
			}
			ScanType = Marshal.ReadInt32(data);
			DefaultFeature = (uint)Marshal.ReadInt32(data, 4);
			int offset = 8, words;
			CentroidSection = Section(data, size, ref offset, out words, ref m_error);
			CentroidWords = words;
			FeatureSection = Section(data, size, ref offset, out words, ref m_error);
			FeatureWords = words;
			ExpansionSection = Section(data, size, ref offset, out words, ref m_error);
			ExpansionWords = words;
			ProfileSection = Section(data, size, ref offset, out words, ref m_error);
			ProfileWords = words;
			NoiseSection = Section(data, size, ref offset, out words, ref m_error);
			NoiseWords = words;
		}

		private static IntPtr Section(IntPtr data, int size, ref int offset, out int words, ref string error)
		{
			words = 0;
			if (error != null)
				return IntPtr.Zero;
			int count = size - offset < 4 ? -1 : Marshal.ReadInt32(data, offset);
			if (count < 0 || count > (size - offset - 4) / 4)
			{
				error = "The scan's sections overrun its data.";
				return IntPtr.Zero;
			}
			offset += 4;
			IntPtr section = count == 0 ? IntPtr.Zero : data + offset;
			offset += 4 * count;
			words = count;
			return section;
		}

		public int ScanType { get; private set; }
		public uint DefaultFeature { get; private set; }
		public IntPtr CentroidSection { get; private set; }
		public int CentroidWords { get; private set; }
		public IntPtr FeatureSection { get; private set; }
		public int FeatureWords { get; private set; }
		public IntPtr ExpansionSection { get; private set; }
		public int ExpansionWords { get; private set; }
		public IntPtr ProfileSection { get; private set; }
		public int ProfileWords { get; private set; }
		public IntPtr NoiseSection { get; private set; }
		public int NoiseWords { get; private set; }

		/// <summary>What is wrong with the scan data, or null when its sections are sound.</summary>
		public string Analyze()
		{
			return m_error;
		}

		/// <summary>Fills the statistics from the centroids; the event takes nothing from the scan data here.</summary>
		public void FillInfo(IwScanStatistics stats, IwScanEventBuilder eventBuilder)
		{
			var words = new float[CentroidWords];
			if (CentroidWords > 0)
				Marshal.Copy(CentroidSection, words, 0, CentroidWords);
			double basePeak = 0;
			for (int i = 1; i + 1 < words.Length; i += 2)
			{
				stats.Tic += words[i + 1];
				if (words[i + 1] > basePeak)
				{
					basePeak = words[i + 1];
					stats.BasePeakMass = words[i];
				}
			}
		}
	}

	public static class RawFile
	{
		/// <summary>The name of the file an acquisition writes: the raw file name with the extension ".raw".</summary>
		public static string TrueFileNameOf(string rawFileName)
		{
			if (string.IsNullOrEmpty(rawFileName) || rawFileName.EndsWith(".raw", StringComparison.OrdinalIgnoreCase))
				return rawFileName;
			return rawFileName + ".raw";
		}
	}
}
