/*
 * Decodes a complete FLAC byte array into interleaved float PCM in the range −1 to 1. Decode skips
 * an optional ID3v2 tag and reads sample rate, channel count and bit depth from STREAMINFO. It
 * then hands a BitReader positioned at the first frame to TryDecodeFrame in a loop. Each frame
 * decodes one subframe per channel through DecodeSubframe and DecodeResidual, undoes stereo
 * decorrelation, scales to float and appends one block per channel, and Decode finally interleaves
 * those per-channel blocks. The BitReader cursor is the only state shared by the helpers, so every
 * read must happen in bitstream order.
 */
using System;
using System.Collections.Generic;

namespace RepoMusicPlayer {
// FLAC 无损格式解码器。
// UnityWebRequest 的音频下载不能把 .flac 解成 AudioClip，所以这里自己把 FLAC 帧解成 PCM 样本，
// 再由调用方用 AudioClip.Create + SetData 灌成一个 AudioClip，播放就能走普通管线。
//
// 支持 CONSTANT / VERBATIM / FIXED / LPC 子帧 + partitioned Rice 残差 + 帧头解析 + 声道相关性还原。
// 元数据只读 STREAMINFO，其余块跳过；帧头 CRC-8 和帧末 CRC-16 都不校验。
internal static class FlacDecoder {
	// 与调用方灌 AudioClip 前的上限一致：解出的样本总数（帧数 × 声道数）超过它就不再继续解。
	internal const long MaxTotalSamples = 60_000_000L;

	/// <summary>
	/// Samples is interleaved (frame 0 channel 0, frame 0 channel 1, …), so its length is sample
	/// frames × Channels. SampleRate and BitsPerSample come from STREAMINFO, and FrameCount counts
	/// FLAC frames, not sample frames.
	/// </summary>
	public sealed class Result {
		public float[] Samples;
		public int     Channels;
		public int     SampleRate;
		public int     BitsPerSample;
		public int     FrameCount;
	}

	public static Result Decode(byte[] data) {
		// Eight bytes is the least that can hold the four-byte marker plus one four-byte metadata
		// block header.
		if (data == null || data.Length < 8) throw new InvalidOperationException("文件太小");

		int position = 0;
		if (!(data[0] == 'f' && data[1] == 'L' && data[2] == 'a' && data[3] == 'C')) {
			// 有些文件前面带 ID3 标签，这里跳过它。
			if (data.Length > 10 && data[0] == 'I' && data[1] == 'D' && data[2] == '3') {
				// ID3v2 stores its size as a synchsafe integer of four bytes with seven usable
				// bits each, and the size excludes the 10-byte tag header. For size bytes 00 00 02
				// 01 the tag is (2 << 7) | 1 = 257 bytes, so the marker is expected at offset 267.
				int tagSize = ((data[6] & 0x7F) << 21) | ((data[7] & 0x7F) << 14) | ((data[8] & 0x7F) << 7) | (data[9] & 0x7F);
				position = 10 + tagSize;
				if (position + 4 > data.Length || !(data[position] == 'f' && data[position + 1] == 'L' && data[position + 2] == 'a' && data[position + 3] == 'C')) throw new InvalidOperationException("不是 FLAC 文件");
			}
			else throw new InvalidOperationException("不是 FLAC 文件");
		}
		// Step past the marker so position points at the first metadata block header.
		position += 4;

		// 从 STREAMINFO 里拿到的默认值；帧头里没给出采样率/位深时用它兜底。
		int sampleRate = 44100, channels = 2, bitsPerSample = 16;

		// Each metadata block starts with a 4-byte header: a last-block flag in the top bit, a
		// 7-bit type and a 24-bit big-endian length. The loop jumps block by block until the
		// flagged last block or the end of the data.
		while (position + 4 <= data.Length) {
			byte header   = data[position];
			bool isLast   = (header & 0x80) != 0;
			int  blockType = header & 0x7F;
			int  blockLength = (data[position + 1] << 16) | (data[position + 2] << 8) | data[position + 3];
			position += 4;
			if (blockType == 0 && blockLength >= 34 && position + 34 <= data.Length) {
				// STREAMINFO：最小/最大块大小、最小/最大帧大小、采样率 20bit、声道数 3bit、位深 5bit、总样本数 36bit、MD5 16 字节。
				int info = position + 10;
				// The 10 skipped bytes hold the minimum/maximum block and frame sizes. The next 32
				// bits hold a 20-bit rate, 3 bits of channels−1, 5 bits of depth−1 and 4 bits of
				// the total. Example: 44100 Hz stereo 16-bit gives rate 44100, channel field 1 → 2
				// channels, and depth field 0b01111 → 16 bits.
				int packed  = data[info]     << 24 | data[info + 1] << 16 | data[info + 2] << 8 | data[info + 3];
				sampleRate    = (packed >> 12) & 0xFFFFF;
				channels      = ((packed >> 9) & 0x7) + 1;
				bitsPerSample = ((((packed >> 8) & 0x1) << 4) | ((packed >> 4) & 0xF)) + 1;
			}
			// Advancing by the declared length also skips every block that is not STREAMINFO. A
			// length that runs past the array ends the loop and trips the check below.
			position += blockLength;
			if (isLast) break;
		}
		if (position >= data.Length) throw new InvalidOperationException("没有音频帧");
		if (channels <= 0 || channels > 8)  throw new InvalidOperationException($"声道数异常：{channels}");

		var reader    = new BitReader(data, position);
		// TryDecodeFrame appends to every list only after the whole frame has decoded. All lists
		// therefore stay the same length, and chunks[c][b] lines up across channels.
		var chunks    = new List<float[]>[channels];   // 每个声道的连续采样块
		for (int i = 0; i < channels; i++) chunks[i] = new List<float[]>();
		int frameCount = 0;
		long decodedSamples = 0;

		// More than 32 bits must remain before a frame header is tried. The loop stops at the
		// first frame TryDecodeFrame rejects, while a frame truncated mid-read makes BitReader
		// throw, which aborts the whole decode.
		while (reader.RemainingBits > 32) {
			if (!TryDecodeFrame(reader, channels, chunks, bitsPerSample, sampleRate)) break;
			frameCount++;
			// Adds the sample count of the block just appended, e.g. a 4096-sample stereo block
			// adds 4096 × 2 = 8192.
			decodedSamples += (long)chunks[0][chunks[0].Count - 1].Length * channels;
			if (decodedSamples > MaxTotalSamples) throw new InvalidOperationException("FLAC 文件过大");
		}

		int total = 0;
		// Channel 0's total equals every channel's total because blocks are appended to all
		// channels together, frame by frame.
		foreach (var channelChunk in chunks[0]) total += channelChunk.Length;
		if (total == 0) throw new InvalidOperationException("没有解出音频数据");

		// 交错拼接成最终的样本数组。
		var samples = new float[total * channels];
		int writeOffset = 0;
		// Interleave frame by frame: with stereo and writeOffset 4096, sample i of a block goes to
		// index (4096 + i) × 2 for channel 0 and one past that for channel 1.
		for (int block = 0; block < chunks[0].Count; block++) {
			int blockLength = chunks[0][block].Length;
			for (int i = 0; i < blockLength; i++)
				for (int channel = 0; channel < channels; channel++)
					samples[(writeOffset + i) * channels + channel] = chunks[channel][block][i];
			writeOffset += blockLength;
		}
		return new Result { Samples = samples, Channels = channels, SampleRate = sampleRate, BitsPerSample = bitsPerSample, FrameCount = frameCount };
	}

	// 解一帧；不同步或遇到保留值就返回 false，外层循环随即结束。
	private static bool TryDecodeFrame(BitReader reader, int channels, List<float[]>[] chunks, int bitsPerSample, int streamSampleRate) {
		// 帧头以 14 bit 同步码 11111111111110 开头。
		int sync = reader.ReadBits(14);
		if (sync != 0b11111111111110) return false;
		reader.SkipBits(1);               // reserved
		reader.ReadBits(1);               // 变长/定长编码，解码不关心
		// After the 14-bit sync, the reserved bit and the blocking-strategy bit come a 4-bit block
		// size code, a 4-bit rate code, a 4-bit channel assignment, a 3-bit sample size code and a
		// reserved bit, 32 bits in all.
		int blockSizeCode  = reader.ReadBits(4);
		int sampleRateCode = reader.ReadBits(4);
		int channelAssignment = reader.ReadBits(4);
		int sampleSizeCode = reader.ReadBits(3);
		reader.SkipBits(1);               // reserved
		// 块大小码 0、采样率码 1111 和声道码 11 以上都是保留值，继续解下去只会读到垃圾。
		if (blockSizeCode == 0 || sampleRateCode == 0b1111 || channelAssignment > 10) return false;

		// The variable-length frame/sample number comes first, then any extra block-size bits,
		// then any extra sample-rate bits. These three calls must stay in this order to keep the
		// cursor aligned.
		ReadUtf8Number(reader);
		int blockSize    = ResolveBlockSize(reader, blockSizeCode);
		// The rate it returns is not used here. The call consumes the 8 or 16 trailing bits that
		// codes 12–14 add, and the result reports the STREAMINFO rate.
		ResolveSampleRate(reader, sampleRateCode, streamSampleRate);
		int frameBits    = ResolveBitsPerSample(sampleSizeCode, bitsPerSample);

		reader.SkipBits(8);                // CRC-8，不校验

		// Codes 0–7 mean 1–8 independent channels, while 8, 9 and 10 are the stereo modes and
		// carry 2 subframes.
		int   subframeChannels = channelAssignment < 8 ? channelAssignment + 1 : 2;
		if (subframeChannels != channels) return false;   // 声道数里途变了就认为不同步

		var subframes = new int[subframeChannels][];
		for (int channel = 0; channel < subframeChannels; channel++) {
			// The side channel is a difference of two samples, so it needs one bit more than the
			// frame depth, e.g. 17 bits in a 16-bit stream.
			int subframeBits = frameBits;
			if (channelAssignment == 8 && channel == 1) subframeBits += 1;        // 左/侧：侧声道子帧位深 +1
			if (channelAssignment == 9 && channel == 0) subframeBits += 1;        // 侧/右：侧声道子帧位深 +1
			if (channelAssignment == 10 && channel == 1) subframeBits += 1;       // 中/侧：侧声道子帧位深 +1
			subframes[channel] = DecodeSubframe(reader, blockSize, subframeBits);
			if (subframes[channel] == null) return false;
		}
		// Subframes end at arbitrary bit positions, and the frame footer starts at the next byte
		// boundary.
		reader.AlignToByte();
		reader.SkipBits(16);               // 帧末 CRC-16，不校验

		// Decorrelation works on the integer samples before scaling, so the mid/side low-bit
		// recovery stays exact.
		ApplyChannelDecorrelation(channelAssignment, subframes, blockSize);

		// 32bit 及以下的整数统一按 ±1 归一化成 float；不做量化（给的本身就是整数 PCM 样本）。
		float scale = 1f / (1L << (frameBits - 1));
		// The scale is 1 / 2^(depth−1): at 16 bits a sample of −32768 maps to −1 and 32767 to
		// about 0.99997. The clamp holds anything beyond that range at ±1.
		for (int channel = 0; channel < subframeChannels; channel++) {
			var block = new float[blockSize];
			var ints  = subframes[channel];
			for (int i = 0; i < blockSize; i++) {
				float value = ints[i] * scale;
				block[i]    = value > 1f ? 1f : value < -1f ? -1f : value;
			}
			chunks[channel].Add(block);
		}
		return true;
	}

	// 解一个子帧，返回这一声道的 blockSize 个整数样本。
	private static int[] DecodeSubframe(BitReader reader, int blockSize, int bitsPerSample) {
		reader.SkipBits(1);                // 开头必须是 0
		int  type       = reader.ReadBits(6);
		bool hasWasted  = reader.ReadBits(1) != 0;
		int  wastedBits = 0;
		// Wasted bits are unary-coded as count−1. A flag of 1 followed by 001 means 3 bits, so
		// samples are read at depth−3 and shifted left by 3 at the end.
		if (hasWasted) wastedBits = reader.ReadUnary() + 1;

		int sampleBits = bitsPerSample - wastedBits;
		// ReadSignedBits cannot read a width of 0 or more than 32, so the subframe is rejected and
		// decoding stops at this frame.
		if (sampleBits <= 0 || sampleBits > 32) return null;

		int[] samples;
		if (type == 0) {                   // CONSTANT：整块一个样本复制 blockSize 份
			int constant = reader.ReadSignedBits(sampleBits);
			samples = new int[blockSize];
			for (int i = 0; i < blockSize; i++) samples[i] = constant;
		}
		else if (type == 1) {              // VERBATIM：逐个原样读
			samples = new int[blockSize];
			for (int i = 0; i < blockSize; i++) samples[i] = reader.ReadSignedBits(sampleBits);
		}
		else if (type >= 8 && type <= 12) {  // FIXED，order = type - 8，order 最大 4
			int order = type - 8;
			// The first order samples are stored verbatim as warm-up, so the order cannot exceed
			// the block.
			if (order > blockSize) return null;
			samples   = new int[blockSize];
			for (int i = 0; i < order; i++) samples[i] = reader.ReadSignedBits(sampleBits);
			var residual = DecodeResidual(reader, blockSize, order);
			if (residual == null) return null;
			// Each fixed predictor is a polynomial difference of the previous samples. For order 2
			// with samples 10 and 12 and residual 1, the next value is 2·12 − 10 + 1 = 15; the sum
			// is formed in long before the cast back to int.
			for (int i = order; i < blockSize; i++) {
				long predicted = order switch {
					0 => residual[i],
					1 => (long)samples[i - 1] + residual[i],
					2 => 2L * samples[i - 1] - samples[i - 2] + residual[i],
					3 => 3L * samples[i - 1] - 3L * samples[i - 2] + samples[i - 3] + residual[i],
					_ => 4L * samples[i - 1] - 6L * samples[i - 2] + 4L * samples[i - 3] - samples[i - 4] + residual[i],
				};
				samples[i] = (int)predicted;
			}
		}
		else if (type >= 32) {             // LPC，阶数 = type - 31（1～32）
			// The low five bits give order−1, so types 32–63 map to orders 1–32.
			int lpcOrder = (type & 0x1F) + 1;
			if (lpcOrder > blockSize) return null;
			samples      = new int[blockSize];
			for (int i = 0; i < lpcOrder; i++) samples[i] = reader.ReadSignedBits(sampleBits);
			// Coefficient precision is stored as precision−1 in 4 bits.
			int precision = reader.ReadBits(4) + 1;
			if (precision == 16) return null;         // 4 bit 全 1 =非法
			// The quantization shift is a signed 5-bit value that comes before the coefficients.
			int shift = reader.ReadSignedBits(5);
			var coefficients = new int[lpcOrder];
			for (int i = 0; i < lpcOrder; i++) coefficients[i] = reader.ReadSignedBits(precision);

			// The residual only fills positions from the order onward; earlier entries stay zero
			// and the loop below never reads them.
			var residual = DecodeResidual(reader, blockSize, lpcOrder);
			if (residual == null) return null;
			// Coefficient j weights the sample j+1 positions back. Example: order 1, coefficient
			// 3, shift 1, previous sample 10 and residual −2 give (30 >> 1) − 2 = 13.
			for (int i = lpcOrder; i < blockSize; i++) {
				long sum = 0;
				for (int j = 0; j < lpcOrder; j++) sum += (long)coefficients[j] * samples[i - 1 - j];
				samples[i] = (int)((sum >> shift) + residual[i]);
			}
		}
		else return null;                  // 保留类型

		// 低位被整体移走的位数补回来（wasted bits）。
		if (wastedBits > 0) for (int i = 0; i < blockSize; i++) samples[i] <<= wastedBits;
		return samples;
	}

	// 残差解码：partitioned Rice（coding method 0/1）。order = 预测阶数，只用来减去前 order 个样本的份额。
	private static int[] DecodeResidual(BitReader reader, int blockSize, int predictorOrder) {
		int method = reader.ReadBits(2);
		if (method > 1) return null;                        // 10/11 保留
		// Method 0 uses 4-bit Rice parameters with escape code 15, and method 1 uses 5-bit
		// parameters with escape code 31.
		int parameterBits = method == 0 ? 4 : 5;
		int escapeSymbol  = method == 0 ? 0b1111 : 0b11111;
		int partitionOrder = reader.ReadBits(4);
		// Partition order p splits the block into 2^p equal partitions, e.g. blockSize 4096 with p
		// = 2 gives four partitions of 1024.
		int partitions     = 1 << partitionOrder;
		int subdivision    = blockSize >> partitionOrder;
		if (subdivision == 0) return null;                  // 分区数比块还大，无法划分
		if (predictorOrder > subdivision) return null;      // 首个分区装不下预测阶数

		var result      = new int[blockSize];
		// Writing starts at the predictor order because the first partition is short by the
		// warm-up samples. With order 8, the first partition fills indices 8–1023.
		int writeOffset = predictorOrder;
		for (int partition = 0; partition < partitions; partition++) {
			int count = subdivision;
			if (partition == 0) count -= predictorOrder;
			int riceParameter = reader.ReadBits(parameterBits);
			if (riceParameter == escapeSymbol) {            // 逃逸：后面整段按原样有符号读
				// An escaped partition gives a 5-bit raw width. A width of 0 yields zeros, since
				// ReadSignedBits returns 0 for count 0.
				int rawBits = reader.ReadBits(5);
				for (int i = 0; i < count; i++) result[writeOffset++] = reader.ReadSignedBits(rawBits);
			}
			else {
				for (int i = 0; i < count; i++) result[writeOffset++] = ReadRice(reader, riceParameter);
			}
		}
		return result;
	}

	// 一个 Rice 码：先读一元部分得商，再读 parameter 位得余，拼成（商 << n | 余）后按 zigzag 还原有符号数。
	private static int ReadRice(BitReader reader, int parameter) {
		int quotient = reader.ReadUnary();
		int remainder = parameter > 0 ? reader.ReadBits(parameter) : 0;
		// Example: parameter 2, unary quotient 1 and remainder 0b11 give folded 7, which unfolds
		// to −4. Folded values 0, 1, 2, 3 map to 0, −1, 1, −2.
		int folded   = (quotient << parameter) | remainder;
		return (folded >> 1) ^ -(folded & 1);               // zigzag 解码
	}

	// 声道码 8 左/侧、9 侧/右、10 中/侧 三种联合立体声还原。
	private static void ApplyChannelDecorrelation(int assignment, int[][] subframes, int blockSize) {
		// Frames with independent channels are left as decoded.
		if (assignment < 8 || subframes.Length < 2) return;
		var first  = subframes[0];
		var second = subframes[1];
		if (assignment == 8) {             // left/side → left = element[0], side = element[1]
			for (int i = 0; i < blockSize; i++) {
				int left = first[i];
				int side = second[i];
				first[i]  = left;
				second[i] = left - side;   // right = left - side
			}
		}
		else if (assignment == 9) {        // side/right → side = element[0], right = element[1]
			for (int i = 0; i < blockSize; i++) {
				int side  = first[i];
				int right = second[i];
				first[i]  = right + side;  // left = right + side
				second[i] = right;
			}
		}
		else if (assignment == 10) {       // mid/side → left = ((mid << 1 | (side & 1)) + side) >> 1, right = ((mid << 1 | (side & 1)) - side) >> 1
			for (int i = 0; i < blockSize; i++) {
				int mid  = first[i];
				int side = second[i];
				// Example: left 5 and right 2 were stored as mid 3 and side 3. Mid becomes 7, so
				// left = (7 + 3) >> 1 = 5 and right = (7 − 3) >> 1 = 2.
				mid      = (mid << 1) | (side & 1);           // 补回被截掉的最低位
				first[i]  = (mid + side) >> 1;   // left
				second[i] = (mid - side) >> 1;   // right
			}
		}
	}

	/// <summary>
	/// The caller rejects code 0 before this runs. Codes 6 and 7 read the size minus one from the
	/// bits right after the frame number, so 0xFF under code 6 means 256 samples.
	/// </summary>
	private static int ResolveBlockSize(BitReader reader, int code) {
		switch (code) {
			case 0b0001: return 192;
			case 0b0010:
			case 0b0011:
			case 0b0100:
			case 0b0101: return 576 << (code - 2);      // 576 / 1152 / 2304 / 4608
			case 0b0110: return reader.ReadBits(8) + 1;    // 帧头末尾 8bit 给出 块大小-1
			case 0b0111: return reader.ReadBits(16) + 1;   // 帧头末尾 16bit 给出 块大小-1
			default:     return 256 << (code - 8);      // 0b1000～0b1111：256～32768
		}
	}

	/// <summary>
	/// The caller rejects code 15, so default only handles code 14; e.g. 4410 read there means
	/// 44100 Hz.
	/// </summary>
	private static int ResolveSampleRate(BitReader reader, int code, int streamRate) {
		switch (code) {
			case 0b0000: return streamRate;          // 取 STREAMINFO 的值
			case 0b0001: return 88200;
			case 0b0010: return 176400;
			case 0b0011: return 192000;
			case 0b0100: return 8000;
			case 0b0101: return 16000;
			case 0b0110: return 22050;
			case 0b0111: return 24000;
			case 0b1000: return 32000;
			case 0b1001: return 44100;
			case 0b1010: return 48000;
			case 0b1011: return 96000;
			case 0b1100: return reader.ReadBits(8) * 1000;    // 帧头末尾 8bit，单位 kHz
			case 0b1101: return reader.ReadBits(16);          // 帧头末尾 16bit，单位 Hz
			default:     return reader.ReadBits(16) * 10;     // 帧头末尾 16bit，单位 10Hz
		}
	}

	/// <summary>
	/// Codes 0 and 3 both fall back to the STREAMINFO depth.
	/// </summary>
	private static int ResolveBitsPerSample(int code, int streamBits) {
		switch (code) {
			case 0b001: return 8;
			case 0b010: return 12;
			case 0b100: return 16;
			case 0b101: return 20;
			case 0b110: return 24;
			case 0b111: return 32;
			default:    return streamBits;       // 0b000 取 STREAMINFO
		}
	}

	// FLAC 用改良的 UTF-8 编码「样本号/帧号」，首字节表示这个数占几个字节，这里只需要跳过它，不需要还原数值。
	private static void ReadUtf8Number(BitReader reader) {
		// Leading 1 bits in the first byte give the total length. For example, 0xC3 (110xxxxx)
		// means one continuation byte follows, and each continuation byte is skipped whole.
		int first = reader.ReadBits(8);
		if ((first & 0x80) == 0) return;                    // 1 字节形式
		int extraBytes;
		if ((first & 0xE0) == 0xC0) extraBytes = 1;        // 110xxxxx
		else if ((first & 0xF0) == 0xE0) extraBytes = 2;   // 1110xxxx
		else if ((first & 0xF8) == 0xF0) extraBytes = 3;   // 11110xxx
		else if ((first & 0xFC) == 0xF8) extraBytes = 4;   // 111110xx
		else if ((first & 0xFE) == 0xFC) extraBytes = 5;   // 1111110x
		else extraBytes = 6;                                // 11111110（FLAC 允许到 6 字节，纯粹跳过）
		for (int i = 0; i < extraBytes; i++) reader.SkipBits(8);
	}
}

// 按最高位在前读取的比特流读取器。
internal sealed class BitReader {
	private readonly byte[] _data;
	private int             _bitPosition;   // 在整个数据里的绝对比特偏移

	public BitReader(byte[] data, int byteOffset) {
		_data        = data;
		_bitPosition = byteOffset * 8;
	}

	/// <summary>
	/// Never negative, because SkipBits clamps the cursor to the end and ReadBits and ReadUnary
	/// throw instead of reading past it.
	/// </summary>
	public int RemainingBits => _data.Length * 8 - _bitPosition;

	// 高位先入 read count 个比特为无符号数，count 可以是任何 ≤32 的值，不必字节对齐。
	public int ReadBits(int count) {
		if (count <= 0) return 0;
		int result  = 0;
		int needed  = count;
		// Each pass takes as many bits as remain in the current byte. Reading 6 bits from bit
		// offset 5 takes that byte's last 3 bits, then the next byte's top 3, shifting earlier
		// bits up each time; at count 32 the result uses int's sign bit.
		while (needed > 0) {
			int byteIndex   = _bitPosition >> 3;
			if (byteIndex >= _data.Length) throw new InvalidOperationException("FLAC 数据意外结束");
			int subByte     = _bitPosition & 7;
			int availBits   = 8 - subByte;
			int chunk       = availBits < needed ? availBits : needed;   // 这一字节还剩多少比特可用
			int shift       = availBits - chunk;
			int mask        = (1 << chunk) - 1;
			int bits        = (_data[byteIndex] >> shift) & mask;
			result          = (result << chunk) | bits;
			_bitPosition   += chunk;
			needed         -= chunk;
		}
		return result;
	}

	// 二进制补码有符号读取。
	public int ReadSignedBits(int count) {
		if (count <= 0) return 0;
		int raw  = ReadBits(count);
		int sign = 1 << (count - 1);
		// If the top of the count bits is set, 2^count is subtracted: reading 5 bits 0b11110 (30)
		// gives 30 − 32 = −2.
		return (raw & sign) != 0 ? raw - (sign << 1) : raw;
	}

	// 一元码：数前导 0，遇到第一个 1 停。
	public int ReadUnary() {
		int zeros = 0;
		while (true) {
			int byteIndex = _bitPosition >> 3;
			if (byteIndex >= _data.Length) throw new InvalidOperationException("FLAC 数据意外结束");
			int subByte      = _bitPosition & 7;
			int availBits    = 8 - subByte;
			// Example: at bit offset 3 of 0b10100100, masking keeps 00100 and shifting gives
			// 0b00100000. Two zeros are counted and the cursor moves 3 bits, past the 1.
			int remaining    = (_data[byteIndex] & (0xFF >> subByte)) << subByte;   // 当前字节从 subByte 起的尾部比特，移到高位
			if (remaining == 0) {
				// 这一字节全是 0，跳过整个尾部。
				zeros += availBits;
				_bitPosition += availBits;
			}
			else {
				int first = 0;
				while ((remaining & 0x80) == 0) { first++; remaining <<= 1; }
				_bitPosition += first + 1;    // 把那个 1 也跳过去
				return zeros + first;
			}
		}
	}

	/// <summary>
	/// Skips past the end stop at the last bit, and the next ReadBits then throws.
	/// </summary>
	public void SkipBits(int count) {
		_bitPosition += Math.Max(0, count);
		int maxBits = _data.Length * 8;
		if (_bitPosition > maxBits) _bitPosition = maxBits;
	}

	/// <summary>
	/// Rounds the cursor up to the next multiple of 8; a position that is already aligned stays
	/// where it is.
	/// </summary>
	public void AlignToByte() {
		int remainder = _bitPosition & 7;
		if (remainder != 0) _bitPosition += 8 - remainder;
	}
}
}
