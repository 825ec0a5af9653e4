/*
 * Checks two readers against hand-built input. The first writes a minimal PCM WAV (RIFF header,
 * 16-byte fmt chunk, data chunk of four 16-bit samples) into a MemoryStream and checks the header
 * fields and raw bytes WaveFile reads back. The second feeds Igo8Parser six lines, calling
 * ParseNext with the index each call returns and checking Error after each line: 0 for a record, 1
 * for a wrong column count, 2 for a value that is not a number, and -1 once the text is used up.
 */
using BraveRia.Media;
using BraveRia.Text.Igo8;
using Xunit;

namespace SpeedtrapAlert.Tests;

public class FileFormatTests
{
    [Fact]
    public void WaveFileReadsHeaderAndSamples()
    {
        short[] samples = [0, 1000, -1000, 32767];
        var stream = new MemoryStream();
        // leaveOpen true keeps the stream usable after the writer is disposed, so it can be
        // rewound and read.
        using (var w = new BinaryWriter(stream, System.Text.Encoding.ASCII, true))
        {
            // Four samples of 2 bytes each: 8.
            int dataSize = samples.Length * 2;
            // The RIFF size counts what follows it: "WAVE" 4 + fmt chunk 8 + 16 + data header 8 =
            // 36, plus 8 data bytes = 44.
            w.Write("RIFF"u8); w.Write(36 + dataSize); w.Write("WAVE"u8);
            w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            // Byte rate 44100 = 22050 Hz × 1 channel × 2 bytes; block align 2.
            w.Write(22050); w.Write(44100); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(dataSize);
            foreach (short s in samples)
                w.Write(s);
        }
        stream.Position = 0;

        var wave = new WaveFile(new BinaryReader(stream));

        Assert.Equal(1, wave.Channels);
        Assert.Equal(22050, wave.SampleRate);
        Assert.Equal(16, wave.BitDepth);
        Assert.Equal(8, wave.DataSize);
        Assert.Equal(samples.SelectMany(BitConverter.GetBytes).ToArray(), wave.Data);
    }

    [Fact]
    public void Igo8ParserReadsRecordsAndReportsMalformedLine()
    {
        var parser = new Igo8Parser
        {
            Text = "X,Y,TYPE,SPEED,DIRTYPE,DIRECTION\n" +
                   "// comment line\n" +
                   "16.01496,48.541883,1,50,1,90\n" +
                   "{6F9619FF-8B86-D011-B42D-00CF4FC964FF},1.5,45.2,2,70,1,370\n" +
                   "1,2,3,4,5,6,7,8,9\n" +
                   "abc,48.5,1,50,0,0\n"
        };

        // ParseNext returns where the next line starts, which each following call is given.
        int index = parser.ParseNext(0);
        Assert.Equal(2, parser.Error);              // the header line has no numbers

        index = parser.ParseNext(index);
        Assert.Equal(1, parser.Error);              // a comment alone is one column

        index = parser.ParseNext(index);
        Assert.Equal(0, parser.Error);
        Assert.Equal(16.01496, parser.Longitude);
        Assert.Equal(48.541883, parser.Latitude);
        Assert.Equal(1, parser.CamType);
        Assert.Equal(50, parser.SpeedLimit);
        Assert.Equal(1, parser.DirectionType);
        Assert.Equal(90, parser.Direction);

        index = parser.ParseNext(index);
        Assert.Equal(0, parser.Error);
        Assert.Equal("6f9619ff-8b86-d011-b42d-00cf4fc964ff", parser.Id);
        Assert.Equal(10, parser.Direction);         // 370 is reduced modulo 360

        index = parser.ParseNext(index);
        Assert.Equal(1, parser.Error);              // nine columns are too many

        index = parser.ParseNext(index);
        Assert.Equal(2, parser.Error);              // longitude is not a number

        Assert.Equal(-1, parser.ParseNext(index));
    }
}
