/*
 * Loads a RIFF/WAVE file into memory, keeps its sample body in the file's own codec, converts it
 * to another codec or bit depth, and writes it back out. The path constructor walks the chunks and
 * fills the format fields, the body, markers, loops and instrument data, while
 * AttachTempBodyMemory fills an empty instance from a caller's buffer instead.
 * CreateTempBodyMemory passes every sample through ReadSample and WriteSample, using a double from
 * about -1 to 1 as the common form, and leaves the result in TempWaveBodyData. ExportFile
 * serializes the format, the optional chunks and m_body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace KLabAudio {
    /// <summary>
    /// RIFF/WAVEファイル(メモリ上)
    /// </summary>
    public class AudioMicrosoftWav : IDisposable {
        /// <summary>
        /// The reader casts the file's format tag straight to this enum, and ExportFile writes the
        /// value as the first field of the SubFormat GUID.
        /// </summary>
        public enum Codec {
            PCM = 1,
            IEEE_FLOAT = 3
        }
        public enum ExportMode {
            WAVE_EXTENSIBLE                 // fmtチャンクをWAVE_FORMAT_EXTENSIBLEで書く
        }
        /// <summary>
        /// When this tag is read, the real codec is taken from the SubFormat field that follows the
        /// extension bytes.
        /// </summary>
        private const int WAVE_FORMAT_EXTENSIBLE = 0xFFFE;

        // マーカー('cue 'チャンク)
        public class MarkerInfo {
            public uint m_id;
            /// <summary>
            /// Read from the cue point's 32-bit sample offset field and widened to long; ExportFile
            /// truncates it back to uint.
            /// </summary>
            public long m_position;             // サンプル位置

            public static MarkerInfo Duplicate(MarkerInfo src) {
                return ((MarkerInfo)src.MemberwiseClone());
            }
        }
        // ループ('smpl'チャンク)
        public class LoopInfo {
            public uint m_id;
            public uint m_type;
            public long m_start;                // ループ開始サンプル
            public long m_end;                  // ループ終了サンプル
            public uint m_fraction;
            public uint m_playCount;

            public static LoopInfo Duplicate(LoopInfo src) {
                return ((LoopInfo)src.MemberwiseClone());
            }
        }
        // 'smpl'チャンクのヘッダ
        public class SamplerInfo {
            public uint m_corporation;
            public uint m_manufacture;
            public uint m_nsPerSample;
            public uint m_coarseTune;           // MIDIユニティノート
            public uint m_fineTune;             // MIDIピッチフラクション
            public uint m_smpteFormat;
            public uint m_smpteOffset;
            /// <summary>
            /// The reader uses this count to decide how many loop records follow, while ExportFile
            /// writes LLoops.Count in its place.
            /// </summary>
            public uint m_nSmplLoops;
            public uint m_nSmplLoopsSize;
        }
        // 'inst'チャンク
        public class InstrumentInfo {
            public byte m_coarseTune;
            public sbyte m_fineTune;
            public sbyte m_gain;
            public byte m_lowNote;
            public byte m_highNote;
            public byte m_lowVelocity;
            public byte m_highVelocity;
        }

        /// <summary>
        /// Set by the path constructor or AttachTempBodyMemory, read by CreateTempBodyMemory and
        /// ExportFile, and set to null by Dispose.
        /// </summary>
        private byte[] m_body = null;           // ファイルのコーデックのままのBody

        public uint SampleRates { get; private set; }
        public uint Channels { get; private set; }
        public int Bits { get; private set; }
        public Codec WavCodec { get; private set; }
        /// <summary>
        /// Counts frames, not single values: the body length divided by Channels times bytes per
        /// sample.
        /// </summary>
        public long NTotalSamples { get; private set; }
        public byte[] TempWaveBodyData { get; private set; }
        public List<MarkerInfo> LMarkers { get; private set; } = new List<MarkerInfo>();
        public List<LoopInfo> LLoops { get; private set; } = new List<LoopInfo>();
        public SamplerInfo Sampler { get; private set; } = new SamplerInfo();
        public InstrumentInfo Instrument { get; private set; } = new InstrumentInfo();

        /// <summary>
        /// An instance made here must be filled with AttachTempBodyMemory before
        /// CreateTempBodyMemory or ExportFile, since both read the body.
        /// </summary>
        public AudioMicrosoftWav() {
        }

        /// <summary>
        /// ファイルを読み込む
        /// </summary>
        public AudioMicrosoftWav(string path) {
            // ASCII encoding makes ReadChars take one byte per character, so each four-character
            // chunk ID consumes exactly four bytes.
            using (BinaryReader br = new BinaryReader(File.OpenRead(path), Encoding.ASCII)) {
                if (new string(br.ReadChars(4)) != "RIFF") {
                    throw new InvalidDataException("Not RIFF : " + path);
                }
                // The RIFF size is skipped; the chunk loop stops on the real stream length
                // instead.
                br.ReadUInt32();
                if (new string(br.ReadChars(4)) != "WAVE") {
                    throw new InvalidDataException("Not WAVE : " + path);
                }
                // Runs while a full 8-byte chunk header remains; trailing bytes shorter than that
                // are ignored.
                while (br.BaseStream.Length - br.BaseStream.Position >= 8) {
                    string id = new string(br.ReadChars(4));
                    uint size = br.ReadUInt32();
                    // Chunk bodies are padded to even length, so a 7-byte 'inst' body is followed
                    // by one pad byte and next lands 8 bytes after the header.
                    long next = br.BaseStream.Position + size + (size & 1);
                    switch (id) {
                        case "fmt ":
                            int tag = br.ReadUInt16();
                            Channels = br.ReadUInt16();
                            SampleRates = br.ReadUInt32();
                            br.ReadUInt32();
                            br.ReadUInt16();
                            Bits = br.ReadUInt16();
                            if (tag == WAVE_FORMAT_EXTENSIBLE) {
                                br.ReadBytes(8);            // cbSize, ValidBits, ChannelMask
                                tag = br.ReadUInt16();      // SubFormat GUIDの先頭
                            }
                            // Non-extensible files use the tag directly, e.g. 3 for float;
                            // ReadSample treats every value other than IEEE_FLOAT as integer PCM.
                            WavCodec = (Codec)tag;
                            break;

                        case "data":
                            // The size is cast to int; if the file ends early ReadBytes returns
                            // fewer bytes, and that shorter length is what the frame count uses.
                            m_body = br.ReadBytes((int)size);
                            break;

                        case "cue ":
                            // Each cue point is 24 bytes: ID, four skipped fields, then the sample
                            // offset kept as the marker position.
                            uint nCue = br.ReadUInt32();
                            for (uint n = 0; n < nCue; n++) {
                                MarkerInfo marker = new MarkerInfo();
                                marker.m_id = br.ReadUInt32();
                                br.ReadBytes(16);           // Position, Chunk, ChunkStart, BlockStart
                                marker.m_position = br.ReadUInt32();
                                LMarkers.Add(marker);
                            }
                            break;

                        case "smpl":
                            Sampler.m_corporation = br.ReadUInt32();
                            Sampler.m_manufacture = br.ReadUInt32();
                            Sampler.m_nsPerSample = br.ReadUInt32();
                            Sampler.m_coarseTune = br.ReadUInt32();
                            Sampler.m_fineTune = br.ReadUInt32();
                            Sampler.m_smpteFormat = br.ReadUInt32();
                            Sampler.m_smpteOffset = br.ReadUInt32();
                            Sampler.m_nSmplLoops = br.ReadUInt32();
                            Sampler.m_nSmplLoopsSize = br.ReadUInt32();
                            // Loop records of 24 bytes follow the nine header words; any
                            // sampler-specific data after them is passed over by the seek to next.
                            for (uint n = 0; n < Sampler.m_nSmplLoops; n++) {
                                LoopInfo loop = new LoopInfo();
                                loop.m_id = br.ReadUInt32();
                                loop.m_type = br.ReadUInt32();
                                loop.m_start = br.ReadUInt32();
                                loop.m_end = br.ReadUInt32();
                                loop.m_fraction = br.ReadUInt32();
                                loop.m_playCount = br.ReadUInt32();
                                LLoops.Add(loop);
                            }
                            break;

                        case "inst":
                            Instrument.m_coarseTune = br.ReadByte();
                            Instrument.m_fineTune = br.ReadSByte();
                            Instrument.m_gain = br.ReadSByte();
                            Instrument.m_lowNote = br.ReadByte();
                            Instrument.m_highNote = br.ReadByte();
                            Instrument.m_lowVelocity = br.ReadByte();
                            Instrument.m_highVelocity = br.ReadByte();
                            break;

                        default:                        // その他のチャンクは読み飛ばす
                            break;
                    }
                    // Seeking to next keeps the reader aligned whatever a case consumed, including
                    // unknown chunks, extra fmt bytes and pad bytes.
                    br.BaseStream.Position = next;
                }
            }
            // Both fmt and data are required; a zero channel count or bit depth would also divide
            // by zero below.
            if (m_body == null || Channels == 0 || Bits == 0) {
                throw new InvalidDataException("No fmt or data chunk : " + path);
            }
            // E.g. 16-bit stereo has 2 * 2 = 4 bytes per frame, so a 176400-byte body gives 44100
            // frames; a partial trailing frame is dropped.
            NTotalSamples = m_body.Length / (Channels * (Bits / 8));
        }

        /// <summary>
        /// Bodyを指定のコーデック・ビット数に変換してTempWaveBodyDataに置く
        /// </summary>
        public void CreateTempBodyMemory(Codec codec, int bits) {
            // Each value is decoded to a double and encoded again, so 16-bit PCM 16384 becomes 0.5
            // and is written as float 0.5 or as 24-bit 4194304.
            int srcBytes = Bits / 8;
            int dstBytes = bits / 8;
            // Counts single channel values, not frames, since interleaving lets the loop walk the
            // body as one flat sequence.
            long nData = NTotalSamples * Channels;
            // Sized for the target bit depth, e.g. 1000 stereo frames at 32 bits take 2000 * 4 =
            // 8000 bytes.
            byte[] temp = new byte[nData * dstBytes];
            for (long ix = 0; ix < nData; ix++) {
                WriteSample(temp, ix * dstBytes, codec, bits, ReadSample(m_body, ix * srcBytes, WavCodec, Bits));
            }
            // WavCodec and Bits are left unchanged, so they still describe m_body rather than this
            // buffer.
            TempWaveBodyData = temp;
        }

        /// <summary>
        /// 空のファイルにフォーマットとBodyを与える
        /// </summary>
        public void AttachTempBodyMemory(uint sampleRate, uint channels, Codec codec, int bits, byte[] body) {
            // The same array becomes both m_body and TempWaveBodyData without a copy, so later
            // changes to the caller's array show in both.
            SampleRates = sampleRate;
            Channels = channels;
            WavCodec = codec;
            Bits = bits;
            m_body = body;
            TempWaveBodyData = body;
            NTotalSamples = body.Length / (channels * (bits / 8));
        }

        /// <summary>
        /// ファイルに書き出す
        /// isWriteSampler : マーカー・ループ・インストゥルメントがあれば'cue '・'smpl'・'inst'チャンクを書く
        /// isWriteFact : 'fact'チャンクを書く
        /// </summary>
        public void ExportFile(string path, ExportMode mode, bool isWriteSampler, bool isWriteFact) {
            // Bytes per frame, e.g. 4 for 16-bit stereo; the byte rate below is the sample rate
            // times this.
            int blockAlign = (int)Channels * (Bits / 8);
            // Chunks go to memory first so the RIFF size, known only at the end, can be written
            // ahead of them.
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms)) {
                bw.Write("WAVE".ToCharArray());

                // WAVE_FORMAT_EXTENSIBLE
                bw.Write("fmt ".ToCharArray());
                // 40 bytes: 16 basic bytes, the 2-byte cbSize, then 22 extension bytes of valid
                // bits, channel mask and the 16-byte SubFormat.
                bw.Write((uint)40);
                bw.Write((ushort)WAVE_FORMAT_EXTENSIBLE);
                bw.Write((ushort)Channels);
                bw.Write(SampleRates);
                bw.Write((uint)(SampleRates * blockAlign));
                bw.Write((ushort)blockAlign);
                bw.Write((ushort)Bits);
                bw.Write((ushort)22);
                bw.Write((ushort)Bits);
                // Channel mask: one fixed value for mono, another for stereo, and 0 for any other
                // channel count.
                bw.Write((uint)(Channels == 1 ? 0x4 : (Channels == 2 ? 0x3 : 0)));
                bw.Write((uint)WavCodec);       // SubFormat GUID : xxxxxxxx-0000-0010-8000-00AA00389B71
                bw.Write(new byte[] { 0x00, 0x00, 0x10, 0x00, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71 });

                // The frame count is truncated to 32 bits here.
                if (isWriteFact) {
                    bw.Write("fact".ToCharArray());
                    bw.Write((uint)4);
                    bw.Write((uint)NTotalSamples);
                }

                if (isWriteSampler && LMarkers.Count > 0) {
                    bw.Write("cue ".ToCharArray());
                    // Each cue point is six 32-bit fields, 24 bytes, after the 4-byte count; e.g.
                    // 2 markers give 52.
                    bw.Write((uint)(4 + 24 * LMarkers.Count));
                    bw.Write((uint)LMarkers.Count);
                    foreach (var marker in LMarkers) {
                        bw.Write(marker.m_id);
                        bw.Write((uint)marker.m_position);
                        // Each point refers to the data chunk with zero chunk and block offsets,
                        // and the position is written both as cue position and as sample offset.
                        bw.Write("data".ToCharArray());
                        bw.Write((uint)0);
                        bw.Write((uint)0);
                        bw.Write((uint)marker.m_position);
                    }
                }
                if (isWriteSampler && LLoops.Count > 0) {
                    bw.Write("smpl".ToCharArray());
                    // Nine 32-bit header fields make 36 bytes, then 24 per loop; the loop count
                    // comes from LLoops, not Sampler.m_nSmplLoops.
                    bw.Write((uint)(36 + 24 * LLoops.Count));
                    bw.Write(Sampler.m_corporation);
                    bw.Write(Sampler.m_manufacture);
                    bw.Write(Sampler.m_nsPerSample);
                    bw.Write(Sampler.m_coarseTune);
                    bw.Write(Sampler.m_fineTune);
                    bw.Write(Sampler.m_smpteFormat);
                    bw.Write(Sampler.m_smpteOffset);
                    bw.Write((uint)LLoops.Count);
                    bw.Write((uint)0);          // サンプラー固有データは持たない
                    foreach (var loop in LLoops) {
                        bw.Write(loop.m_id);
                        bw.Write(loop.m_type);
                        bw.Write((uint)loop.m_start);
                        bw.Write((uint)loop.m_end);
                        bw.Write(loop.m_fraction);
                        bw.Write(loop.m_playCount);
                    }
                }
                // The instrument bytes are gathered first so the chunk is written only when at
                // least one is non-zero; the signed fields keep their bit pattern in the byte
                // cast.
                byte[] inst = {
                    Instrument.m_coarseTune, (byte)Instrument.m_fineTune, (byte)Instrument.m_gain,
                    Instrument.m_lowNote, Instrument.m_highNote, Instrument.m_lowVelocity, Instrument.m_highVelocity
                };
                if (isWriteSampler && inst.Any(b => b != 0)) {
                    bw.Write("inst".ToCharArray());
                    // Size 7 is odd, so the pad byte below keeps the next chunk at an even offset,
                    // matching the reader's (size & 1) skip.
                    bw.Write((uint)7);
                    bw.Write(inst);
                    bw.Write((byte)0);          // パディング
                }

                bw.Write("data".ToCharArray());
                // The size field holds the unpadded length; the pad byte below is not counted in
                // it.
                bw.Write((uint)m_body.Length);
                bw.Write(m_body);
                if ((m_body.Length & 1) != 0) {
                    bw.Write((byte)0);
                }
                bw.Flush();

                using (BinaryWriter fw = new BinaryWriter(File.Create(path))) {
                    fw.Write("RIFF".ToCharArray());
                    // The RIFF size counts everything after this field, which is exactly the
                    // content of ms: 'WAVE' plus all chunks.
                    fw.Write((uint)ms.Length);
                    ms.WriteTo(fw.BaseStream);
                }
            }
        }

        /// <summary>
        /// Sampler and Instrument keep their values; the object can be filled again with
        /// AttachTempBodyMemory.
        /// </summary>
        public void Dispose() {
            m_body = null;
            TempWaveBodyData = null;
            LMarkers.Clear();
            LLoops.Clear();
        }

        // 1サンプルを-1～1の値で読む
        private static double ReadSample(byte[] body, long pos, Codec codec, int bits) {
            // Floats are returned as stored: 64 bits as double, any other width as a 32-bit float.
            if (codec == Codec.IEEE_FLOAT) {
                return (bits == 64 ? BitConverter.ToDouble(body, (int)pos) : BitConverter.ToSingle(body, (int)pos));
            }
            if (bits == 8) {
                // 8-bit PCM is unsigned with 128 as zero, so 0 reads as -1.0 and 255 as 0.9921875.
                return ((body[pos] - 128) / 128.0);
            }
            long value = 0;
            for (int n = 0; n < bits / 8; n++) {
                value |= (long)body[pos + n] << (8 * n);
            }
            // Bytes were assembled little-endian; shifting the top data bit up to bit 63 and back
            // with an arithmetic shift copies the sign, so 24-bit FF FF FF becomes -1.
            value = (value << (64 - bits)) >> (64 - bits);      // 符号拡張
            // Divides by 2^(bits-1), giving -1 up to just under 1; e.g. 16-bit -32768 gives -1.0.
            return (value / (double)(1L << (bits - 1)));
        }

        // 1サンプルを書く
        private static void WriteSample(byte[] body, long pos, Codec codec, int bits, double value) {
            byte[] bytes;
            if (codec == Codec.IEEE_FLOAT) {
                bytes = (bits == 64 ? BitConverter.GetBytes(value) : BitConverter.GetBytes((float)value));
            } else {
                long full = 1L << (bits - 1);
                // Rounded and clamped to the integer range: for 16 bits, 1.0 gives 32768 and is
                // clamped to 32767, while -1.0 gives -32768.
                long iValue = Math.Max(-full, Math.Min(full - 1, (long)Math.Round(value * full)));
                // 8-bit is shifted back to unsigned, so -1.0 writes 0 and 0.0 writes 128.
                bytes = BitConverter.GetBytes(bits == 8 ? iValue + 128 : iValue);
            }
            // Only the lowest bits/8 bytes are copied; on a little-endian machine these hold the
            // clamped value in file order.
            Array.Copy(bytes, 0, body, pos, bits / 8);
        }
    }
}
