using System;
using System.IO;
using System.Linq;
using NAudio.Wave;
using Xunit;

namespace RepoMusicPlayer.Tests
{
    public class FlacDecoderTests
    {
        // stereo.flac: `flac -5 -b 576 --no-padding stereo.wav`, whose frames hold CONSTANT, FIXED and LPC subframes,
        // partitioned Rice residuals, wasted bits, independent, left/side, side/right and mid/side channels and a short
        // last block.
        [Fact]
        public void DecodesTheReferenceEncodersFileToTheSamplesOfItsWav()
        {
            var decoded = FlacDecoder.Decode(File.ReadAllBytes(Path.Combine("data", "stereo.flac")));

            using var wav = new WaveFileReader(Path.Combine("data", "stereo.wav"));
            var bytes = new byte[wav.Length];
            wav.ReadExactly(bytes);
            var expected = Enumerable.Range(0, bytes.Length / 2).Select(i => (int)BitConverter.ToInt16(bytes, i * 2)).ToArray();
            Assert.Equal((2, 44100, 16), (decoded.Channels, decoded.SampleRate, decoded.BitsPerSample));
            Assert.Equal(expected, decoded.Samples.Select(s => (int)(s * 32768f)).ToArray());
        }
    }
}
