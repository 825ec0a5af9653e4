using System;
using System.Runtime;
using System.Runtime.InteropServices;

namespace BraveRia.Media;

/// <summary>
/// Explicit offsets lay the fields out at their byte positions in a 44-byte canonical PCM WAVE
/// header, from ChunkID at 0 through DataSize at 40. Multi-byte values are read in the host byte
/// order. That gives the little-endian values the header uses only on little-endian hardware.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct WaveFileHeader
{
    /// <summary>
    /// Marks the file as a Riff file. 32bit integer 'RIFF' (big-endian)
    /// <br/>
    /// Value should be: 0x46464952
    /// </summary>
    [FieldOffset(0)] public int ChunkID;

    /// <summary>
    /// Integer indicating the size of the remainder of the file (entire file size - 8 bytes). 32bit integer (little-endian).
    /// </summary>
    [FieldOffset(4)] public int FileSize;

    /// <summary>
    /// Riff Type in ASCII character format “WAVE”. 32bit integer 'WAVE' (big-endian).
    /// <br/>
    /// Value should be: 0x45564157
    /// </summary>
    [FieldOffset(8)] public int RIFFType;

    /// <summary>
    /// Has to be "fmt " sequence. 32bit integer 'fmt ' (big-endian).
    /// <br/>
    /// Value should be: 0x20746D66
    /// </summary>
    [FieldOffset(12)] public int FmtID;

    /// <summary>
    /// Has to be 16 for PCM format. 32bit integer (little-endian).
    /// <br/>
    /// Value should be: 16
    /// </summary>
    [FieldOffset(16)] public int FmtSize;

    /// <summary>
    /// 1 = Linear quantization (PCM-Pulse Code Modulation). Waveform Audio File Format (WAVE)—Multiple Channels
    /// </summary>
    [FieldOffset(20)] public short FmtCode;

    /// <summary>
    /// Number of Channels 16bit integer (little-endian). 1 = Mono, 2 = Sterio. Waveform Audio File Format (WAVE)—Multiple Channels.
    /// </summary>
    [FieldOffset(22)] public short Channels;

    /// <summary>
    /// Sample Rate 32bit integer (little-endian), usually 44100 (CD sample rate).
    /// </summary>
    [FieldOffset(24)] public int SampleRate;

    /// <summary>
    /// Average number of bytes per second. 32bit integer (little-endian).
    /// </summary>
    [FieldOffset(28)] public int FmtAvgBPS;

    /// <summary>
    /// Number of bytes per sample frame. 16bit integer (little-endian).
    /// </summary>
    [FieldOffset(32)] public short FmtBlockAlign;

    /// <summary>
    /// BitsPerSample. Must be 8 (8bit) or 16 (16bit). Number of bits per sample.
    /// </summary>
    [FieldOffset(34)] public short BitDepth;

    /// <summary>
    /// Has to be "data". 32bit integer 'data' (big-endian).
    /// <br/>
    /// Value should be: 0x61746164
    /// </summary>
    [FieldOffset(36)] public int DataID;

    /// <summary>
    /// Size of the data section.
    /// </summary>
    [FieldOffset(40)] public int DataSize;
}
