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

        [Fact]
        public void SkipsAnId3TagAndThrowsOnWhatIsNotAFlacStream()
        {
            var flac = File.ReadAllBytes(Path.Combine("data", "stereo.flac"));
            // ID3 size 00 00 02 01 is 257 bytes in syncsafe form.
            var tagged = new byte[] { (byte)'I', (byte)'D', (byte)'3', 3, 0, 0, 0, 0, 2, 1 }.Concat(new byte[257]).Concat(flac).ToArray();
            Assert.Equal(FlacDecoder.Decode(flac).Samples, FlacDecoder.Decode(tagged).Samples);

            var metadataOnly = flac.Take(42).ToArray();
            metadataOnly[4] |= 0x80;   // STREAMINFO as the last block, with nothing after it
            Assert.Equal("文件太小", Assert.Throws<InvalidOperationException>(() => FlacDecoder.Decode(flac.Take(7).ToArray())).Message);
            Assert.Equal("不是 FLAC 文件", Assert.Throws<InvalidOperationException>(() => FlacDecoder.Decode(tagged.Skip(1).ToArray())).Message);
            Assert.Equal("没有音频帧", Assert.Throws<InvalidOperationException>(() => FlacDecoder.Decode(metadataOnly)).Message);
        }
    }
}
