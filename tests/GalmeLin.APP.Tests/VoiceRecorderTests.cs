/*
 * Checks that VoiceRecorderService.ValidateRecording accepts only 16 kHz, 16-bit mono PCM and
 * reports the length of a valid file. WriteWav builds exactly one second of silence in whatever
 * format it is given.
 */
using GalmeLin.APP.Services;
using NAudio.Wave;
using Xunit;

namespace GalmeLin.APP.Tests;

public class VoiceRecorderTests
{
    [Fact]
    public void ValidateRecording_accepts_16kHz_mono_and_refuses_another_format()
    {
        using var recorder = new VoiceRecorderService();

        Assert.True(recorder.ValidateRecording(WriteWav(new WaveFormat(16000, 16, 1)), out var duration, out _, out var error), error);
        // At 16 kHz, 16-bit mono, one second is 32,000 bytes, which is what WriteWav wrote.
        Assert.Equal(TimeSpan.FromSeconds(1), duration);

        Assert.False(recorder.ValidateRecording(WriteWav(new WaveFormat(44100, 16, 2)), out _, out _, out error));
        Assert.Equal("Recording format is invalid. Expected mono 16-bit PCM 16 kHz.", error);
    }

    private static string WriteWav(WaveFormat format)
    {
        var path = Path.Combine(FakeBackend.DataHome, Guid.NewGuid().ToString("N") + ".wav");
        // The writer is disposed when the method returns, which completes the WAV header before
        // the caller validates the file.
        using var writer = new WaveFileWriter(path, format);
        writer.Write(new byte[format.AverageBytesPerSecond], 0, format.AverageBytesPerSecond);
        return path;
    }
}
