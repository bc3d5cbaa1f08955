/*
 * Tests a WAV loader and the network round trip of the spin data record. InTempDirectory moves
 * each test into its own temp folder with a TimeStopMod subfolder where loose sound files go, and
 * it restores the previous working directory before deleting the folder. Chunk, Format and Riff
 * build RIFF files byte by byte. The public mod tests reuse them to write a loose sound. Load
 * writes the bytes to a fixed file name under TimeStopMod and hands that name to LoadClip.
 */
using System;
using System.IO;
using System.Linq;
using LabFusion.Network.Serialization;
using TimeStopPublic;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// Runs each test in a fresh folder with a TimeStopMod folder for loose sounds.
/// </summary>
public abstract class InTempDirectory : IDisposable
{
    /// <summary>
    /// The previous directory is captured before the constructor changes it, so Dispose can step
    /// out of the temp folder before deleting it.
    /// </summary>
    private readonly string _previousDirectory = Directory.GetCurrentDirectory();
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "timestop-" + Guid.NewGuid().ToString("N"));

    protected InTempDirectory()
    {
        Directory.CreateDirectory(Path.Combine(_directory, "TimeStopMod"));
        Directory.SetCurrentDirectory(_directory);
    }

    public virtual void Dispose()
    {
        Directory.SetCurrentDirectory(_previousDirectory);
        Directory.Delete(_directory, true);
    }
}

public class TimeStopAudioTests : InTempDirectory
{
    /// <summary>
    /// The size field records the unpadded length, while an odd body gets one zero pad byte. For
    /// example, id LIST with body 1,2,3 becomes 12 bytes whose size field says 3.
    /// </summary>
    internal static byte[] Chunk(string id, byte[] body)
    {
        byte[] padded = body.Length % 2 == 1 ? [.. body, 0] : body;
        return [.. System.Text.Encoding.ASCII.GetBytes(id), .. BitConverter.GetBytes(body.Length), .. padded];
    }

    /// <summary>
    /// Lays out a WAV format body in field order: tag, channels, rate, byte rate, block align and
    /// bits. Byte rate and block align are derived, so 2 channels at 8000 Hz and 16 bits give 32000
    /// and 4.
    /// </summary>
    internal static byte[] Format(ushort format, ushort channels, int rate, ushort bits) =>
        [.. BitConverter.GetBytes(format), .. BitConverter.GetBytes(channels), .. BitConverter.GetBytes(rate),
         .. BitConverter.GetBytes(rate * channels * bits / 8), .. BitConverter.GetBytes((ushort)(channels * bits / 8)), .. BitConverter.GetBytes(bits)];

    /// <summary>
    /// The RIFF size counts everything after itself, meaning the WAVE tag plus all chunks, not the
    /// 8-byte RIFF header.
    /// </summary>
    internal static byte[] Riff(params byte[][] chunks)
    {
        byte[] body = [.. "WAVE"u8, .. chunks.SelectMany(c => c)];
        return [.. "RIFF"u8, .. BitConverter.GetBytes(body.Length), .. body];
    }

    private static AudioClip? Load(byte[] bytes)
    {
        File.WriteAllBytes(Path.Combine("TimeStopMod", "test.wav"), bytes);
        return TimeStopAudio.LoadClip("test.wav", "Test");
    }

    [Theory]
    [InlineData(1, 8, new byte[] { 0, 128, 255, 64 }, new[] { -1f, 0f, 127f / 128f, -.5f })]
    [InlineData(1, 16, new byte[] { 0, 0x80, 0xFF, 0x7F, 0, 0, 0, 0x40 }, new[] { -1f, 32767f / 32768f, 0f, .5f })]
    [InlineData(1, 24, new byte[] { 0xFF, 0xFF, 0xFF, 0, 0, 0x40, 0, 0, 0x80, 0, 0, 0 }, new[] { -1f / 8388608f, .5f, -1f, 0f })]
    [InlineData(1, 32, new byte[] { 0, 0, 0, 0x80, 0, 0, 0, 0x40, 0, 0, 0, 0, 0, 0, 0, 0xC0 }, new[] { -1f, .5f, 0f, -.5f })]
    [InlineData(3, 32, new byte[] { 0, 0, 0x80, 0x3F, 0, 0, 0, 0xBF, 0, 0, 0, 0, 0, 0, 0x80, 0x3E }, new[] { 1f, -.5f, 0f, .25f })]
    public void LoadClipDecodesEachSupportedFormatIntoStereoFrames(ushort format, ushort bits, byte[] pcm, float[] expected)
    {
        // The data chunk comes first and an odd-sized chunk with its pad byte sits between, so the reader must walk chunk by chunk.
        AudioClip clip = Load(Riff(Chunk("data", pcm), Chunk("LIST", [1, 2, 3]), Chunk("fmt ", Format(format, 2, 8000, bits))))!;
        // Four sample values over two channels make two frames, which is why samples is 2.
        Assert.Equal((2, 2, 8000), (clip.samples, clip.channels, clip.frequency));
        float[] samples = new float[4];
        clip.GetData(samples, 0);
        Assert.Equal(expected, samples);
    }

    [Fact]
    public void LoadClipRefusesMalformedFiles()
    {
        byte[] fmt = Chunk("fmt ", Format(1, 1, 8000, 16));
        byte[] data = Chunk("data", new byte[16]);
        byte[] notRiff = Riff(fmt, data);
        // The first byte is the R of the RIFF tag.
        notRiff[0] = (byte)'X';
        Assert.Throws<InvalidDataException>(() => Load(notRiff));
        byte[] notWave = Riff(fmt, data);
        // Offset 8 is the first byte of the WAVE tag, just after the 4-byte tag and 4-byte size.
        notWave[8] = (byte)'X';
        Assert.Throws<InvalidDataException>(() => Load(notWave));
        byte[] badSize = Riff(fmt, data);
        // The offset is 12 header bytes, then the whole fmt chunk, then the data chunk's 4-byte
        // id, which lands on the data chunk's size field. The value 1000 is far beyond the 16
        // bytes actually present.
        BitConverter.GetBytes(1000).CopyTo(badSize, 12 + fmt.Length + 4);
        Assert.Throws<InvalidDataException>(() => Load(badSize));
        // This file has a format chunk but no data chunk.
        Assert.Throws<InvalidDataException>(() => Load(Riff(fmt, Chunk("LIST", new byte[16]))));
        Assert.Throws<NotSupportedException>(() => Load(Riff(Chunk("fmt ", Format(2, 1, 8000, 16)), data)));
        // A file of zero bytes, and a missing file, return null rather than throwing.
        Assert.Null(Load(new byte[40]));
        Assert.Null(TimeStopAudio.LoadClip("missing.wav", "Missing"));
    }

    [Fact]
    public void DataGoesOutAndComesBackFieldForFieldInTheStatedSize()
    {
        var data = new TimeStopPublicData
        {
            Action = TimeStopPublicAction.SpinImpactLift, Center = new Vector3(1f, -2f, 3.5f), Radius = 4f,
            Duration = 5f, TargetPlayer = 6, MoveDuration = 7f, Initiator = 8
        };
        byte[] bytes = NetWriter.Write(data);
        // The record must serialize to exactly 27 bytes, with the action as the first byte. Every
        // field must survive the read back.
        Assert.Equal(27, bytes.Length);
        Assert.Equal((byte)TimeStopPublicAction.SpinImpactLift, bytes[0]);
        TimeStopPublicData read = new NetReader(bytes).Read<TimeStopPublicData>();
        Assert.Equal((data.Action, data.Center, data.Radius, data.Duration, data.TargetPlayer, data.MoveDuration, data.Initiator),
            (read.Action, read.Center, read.Radius, read.Duration, read.TargetPlayer, read.MoveDuration, read.Initiator));
    }
}
