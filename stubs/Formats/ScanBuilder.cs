/*
 * Stand-in for the instrument software's scan writer: the instrument side makes a scan from
 * numbers. It writes the chunks in the layouts that RawScan, ScanInfoParser and the data headers
 * read (see RawScan.cs and DataHeader.cs). A chunk that was not given is absent, except the scan
 * data chunk, which is always written, with scan type 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Brimerel.Prometheus.FileIO.DataHeader;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Data.SharedMemory
{
	public class ScanBuilder
	{
		private class Entry
		{
			internal int Start;
			internal float Offset;
			internal float[] Intensities;
		}

		private readonly List<float> m_centroids = new List<float>();
		private readonly List<uint> m_features = new List<uint>();
		private readonly List<Entry> m_profile = new List<Entry>();
		private readonly List<float> m_noise = new List<float>();
		private float[] m_resolutions;
		private double[] m_profileFrequency;
		private uint m_defaultFeature;
		private byte[] m_header, m_statusLog, m_tuneData, m_trailer, m_errorLog;

		/// <summary>The scan header: start time in minutes, scan number and mass calibrators.</summary>
		public ScanBuilder Header(double startTime, int scanNumber, params double[] massCalibrators)
		{
			m_header = Write(w =>
			{
				w.Write(startTime);
				w.Write(scanNumber);
				w.Write(massCalibrators.Length);
				foreach (double calibrator in massCalibrators)
					w.Write(calibrator);
			});
			return this;
		}

		/// <summary>The feature of every peak that has no feature word; bit 0x80 adds mass offsets to the profile entries.</summary>
		public ScanBuilder DefaultFeature(uint feature)
		{
			m_defaultFeature = feature;
			return this;
		}

		/// <summary>Adds a peak; a charge or flags (0x100000..0x800000) give it a feature word.</summary>
		public ScanBuilder Centroid(float mz, float intensity, int charge = 0, uint flags = 0)
		{
			if (charge != 0 || flags != 0)
				m_features.Add((uint)charge << 24 | flags | (uint)(m_centroids.Count / 2));
			m_centroids.Add(mz);
			m_centroids.Add(intensity);
			return this;
		}

		/// <summary>The resolution of each peak.</summary>
		public ScanBuilder Resolutions(params float[] resolutions)
		{
			m_resolutions = resolutions;
			return this;
		}

		/// <summary>Starts the profile: point k of an entry lies at frequency + stepping × (start + k).</summary>
		public ScanBuilder Profile(double frequency, double stepping)
		{
			m_profileFrequency = new[] { frequency, stepping };
			return this;
		}

		/// <summary>Adds the profile entry of the next peak; the offset is written only under default feature bit 0x80.</summary>
		public ScanBuilder ProfileEntry(int start, float offset, params float[] intensities)
		{
			m_profile.Add(new Entry { Start = start, Offset = offset, Intensities = intensities });
			return this;
		}

		public ScanBuilder Noise(float mz, float intensity, float baseline)
		{
			m_noise.AddRange(new[] { mz, intensity, baseline });
			return this;
		}

		/// <summary>A status log record of the values, one an item of the data header.</summary>
		public ScanBuilder StatusLog(string header, params double[] values)
		{
			m_statusLog = Record(header, values);
			return this;
		}

		public ScanBuilder TuneData(string header, params double[] values)
		{
			m_tuneData = Record(header, values);
			return this;
		}

		public ScanBuilder Trailer(string header, params double[] values)
		{
			m_trailer = Record(header, values);
			return this;
		}

		public ScanBuilder ErrorLog(string text)
		{
			m_errorLog = Encoding.UTF8.GetBytes(text);
			return this;
		}

		public ScanInfo Build()
		{
			var content = new MemoryStream();
			var chunks = new ScanChunks();
			chunks.Header = Add(content, m_header);
			chunks.Scan = Add(content, Write(WriteScan));
			chunks.StatusLog = Add(content, m_statusLog);
			chunks.TuneData = Add(content, m_tuneData);
			chunks.Trailer = Add(content, m_trailer);
			chunks.ErrorLog = Add(content, m_errorLog);
			return new ScanInfo(new MemoryBlock(content.ToArray()), chunks);
		}

		private void WriteScan(BinaryWriter w)
		{
			w.Write(0);
			w.Write(m_defaultFeature);
			Section(w, s =>
			{
				if (m_centroids.Count > 0)
					s.Write(m_centroids.Count / 2);
				m_centroids.ForEach(s.Write);
			});
			Section(w, s => m_features.ForEach(s.Write));
			Section(w, s =>
			{
				if (m_resolutions == null)
					return;
				s.Write(1);
				Array.ForEach(m_resolutions, s.Write);
			});
			Section(w, s =>
			{
				if (m_profileFrequency == null)
					return;
				Array.ForEach(m_profileFrequency, s.Write);
				s.Write(m_profile.Count);
				s.Write(0);
				foreach (var entry in m_profile)
				{
					s.Write(entry.Start);
					s.Write(entry.Intensities.Length);
					if ((m_defaultFeature & 0x80) != 0)
						s.Write(entry.Offset);
					Array.ForEach(entry.Intensities, s.Write);
				}
			});
			Section(w, s => m_noise.ForEach(s.Write));
		}

		/// <summary>Writes a section: its word count, then its words.</summary>
		private static void Section(BinaryWriter w, Action<BinaryWriter> write)
		{
			byte[] words = Write(write);
			w.Write(words.Length / 4);
			w.Write(words);
		}

		private static byte[] Write(Action<BinaryWriter> write)
		{
			var stream = new MemoryStream();
			write(new BinaryWriter(stream));
			return stream.ToArray();
		}

		private static byte[] Record(string header, double[] values)
		{
			DataItemBunch bunch;
			DataHeaderParser.Scan(header, out bunch);
			return bunch.Encode(values);
		}

		private static Chunk Add(MemoryStream content, byte[] data)
		{
			if (data == null)
				return Chunk.None;
			var chunk = new Chunk((int)content.Length, data.Length);
			content.Write(data, 0, data.Length);
			return chunk;
		}
	}
}
