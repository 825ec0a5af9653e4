/*
 * Reads a WAV stream that is laid out as one fixed-size header followed by the sample bytes. The
 * constructor reads exactly the header struct's marshalled size and copies those pinned bytes into
 * the struct. It then moves the struct's fields into properties that only subclasses can set, and
 * reads DataSize bytes of samples.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace BraveRia.Media
{
	public class WaveFile
	{
		public int ChunkID
		{
			get;
			protected set;
		}
		public int FileSize
		{
			get;
			protected set;
		}
		public int RIFFType
		{
			get;
			protected set;
		}
		public int FmtID
		{
			get;
			protected set;
		}
		public int FmtSize
		{
			get;
			protected set;
		}
		public Int16 FmtCode
		{
			get;
			protected set;
		}
		public Int16 Channels
		{
			get;
			protected set;
		}
		public int SampleRate
		{
			get;
			protected set;
		}
		public int FmtAvgBPS
		{
			get;
			protected set;
		}
		public Int16 FmtBlockAlign
		{
			get;
			protected set;
		}
		public Int16 BitDepth
		{
			get;
			protected set;
		}

		public int DataID
		{
			get;
			protected set;
		}
		public int DataSize
		{
			get;
			protected set;
		}

		public int Frames
		{
			get
			{
				// Counts frames as data bits divided by bits per frame, so 8 * 4000 / (16 * 2) =
				// 1000 frames for 16-bit stereo. It throws when BitDepth or Channels is zero, as
				// after the parameterless constructor.
				return 8 * DataSize / (BitDepth * Channels);
			}
		}

		public Byte[] Data
		{
			get;
			protected set;
		}

		public WaveFile() { }

		public WaveFile(BinaryReader reader)
		{
			// read header data
			int size = Marshal.SizeOf(typeof(WaveFileHeader));

			byte[] headerBytes = reader.ReadBytes(size);
			// ReadBytes returns fewer bytes at the end of the stream instead of throwing.
			if (headerBytes.Length < size)
				throw new EndOfStreamException();
			// Pinning holds the array in place while PtrToStructure reads from its address.
			GCHandle handle = GCHandle.Alloc(headerBytes, GCHandleType.Pinned);
			WaveFileHeader header = (WaveFileHeader)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(WaveFileHeader));
			handle.Free();

			ChunkID = header.ChunkID;
			FileSize = header.FileSize;
			RIFFType = header.RIFFType;
			FmtID = header.FmtID;
			FmtSize = header.FmtSize;
			FmtCode = header.FmtCode;
			Channels = header.Channels;
			SampleRate = header.SampleRate;
			FmtAvgBPS = header.FmtAvgBPS;
			FmtBlockAlign = header.FmtBlockAlign;
			BitDepth = header.BitDepth;
			DataID = header.DataID;
			DataSize = header.DataSize;

			// read sample data
			Data = reader.ReadBytes(header.DataSize);
		}
	}
}
