/*
 * Stand-in for the instrument software's scans in shared memory: one memory block per scan that
 * holds its chunks (scan header, scan data, status log, tune data, trailer and error log) one
 * after the other. A chunk is an offset and a byte size in the block; an absent chunk has no
 * offset. The block is released when the last user of the scan leaves.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.IO
{
	/// <summary>A block of unmanaged memory that holds one scan.</summary>
	public class MemoryBlock
	{
		internal MemoryBlock(byte[] content)
		{
			Address = Marshal.AllocHGlobal(content.Length);
			Marshal.Copy(content, 0, Address, content.Length);
		}

		/// <summary>The block's start; zero once released.</summary>
		public IntPtr Address { get; private set; }

		internal void Release()
		{
			if (Address != IntPtr.Zero)
				Marshal.FreeHGlobal(Address);
			Address = IntPtr.Zero;
		}
	}
}

namespace Brimerel.Prometheus.Data.SharedMemory
{
	/// <summary>One part of a scan's memory block.</summary>
	public class Chunk
	{
		internal static readonly Chunk None = new Chunk(-1, 0);

		private readonly int m_offset;
		private readonly int m_size;

		internal Chunk(int offset, int size)
		{
			m_offset = offset;
			m_size = size;
		}

		public bool Exists
		{
			get { return m_offset >= 0; }
		}

		public int IntSize
		{
			get { return m_size; }
		}

		public long LongSize
		{
			get { return m_size; }
		}

		/// <summary>The chunk's first byte in the memory; zero for an absent chunk.</summary>
		public IntPtr DataAddress(MemoryBlock memory)
		{
			return Exists ? memory.Address + m_offset : IntPtr.Zero;
		}

		/// <summary>The chunk's bytes as UTF-8 text; empty for an absent chunk.</summary>
		public string ContentAsString(MemoryBlock memory)
		{
			var bytes = new byte[m_size];
			if (m_size > 0)
				Marshal.Copy(DataAddress(memory), bytes, 0, m_size);
			return Encoding.UTF8.GetString(bytes);
		}
	}

	/// <summary>The chunks of one scan.</summary>
	public class ScanChunks
	{
		internal ScanChunks()
		{
			Header = Scan = StatusLog = TuneData = Trailer = ErrorLog = Chunk.None;
		}

		public Chunk Header { get; internal set; }
		public Chunk Scan { get; internal set; }
		public Chunk StatusLog { get; internal set; }
		public Chunk TuneData { get; internal set; }
		public Chunk Trailer { get; internal set; }
		public Chunk ErrorLog { get; internal set; }
	}

	/// <summary>One scan in shared memory, released when its last user leaves.</summary>
	public class ScanInfo
	{
		private int m_users;

		internal ScanInfo(MemoryBlock memory, ScanChunks chunks)
		{
			SharedMemory = memory;
			Chunks = chunks;
		}

		public MemoryBlock SharedMemory { get; private set; }
		public ScanChunks Chunks { get; private set; }

		public bool HasHeader
		{
			get { return Chunks.Header.Exists; }
		}

		public bool HasErrorLog
		{
			get { return Chunks.ErrorLog.Exists; }
		}

		/// <summary>How many users hold the scan.</summary>
		public int Users
		{
			get { return m_users; }
		}

		public void IncrementUsers()
		{
			Interlocked.Increment(ref m_users);
		}

		public void DecrementUsers()
		{
			if (Interlocked.Decrement(ref m_users) == 0)
				SharedMemory.Release();
		}
	}
}
