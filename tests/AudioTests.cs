/*
 * Checks the audio code the player uses against values worked out by hand. It covers waveform
 * point layout, PCM decoding and WAV round-trips through AudioMicrosoftWav and Basic.PcmConverter,
 * and block convolution through Convolution. Each test builds its input files in its own temporary
 * folder with the TestUtil helpers.
 */
using System;
using System.Drawing;
using System.IO;
using KLabAudio;
using Xunit;
using static ConvolutionPlayer.Tests.TestUtil;

namespace ConvolutionPlayer.Tests {
    public class AudioTests {
        /// <summary>
        /// Decodes any WAV file to 32-bit float and returns one flat array in frame order.
        /// BlockCopy copies the [frame, channel] array row by row, so a stereo file comes back as
        /// L0, R0, L1, R1.
        /// </summary>
        private static float[] ReadFloats(string path) {
            AudioMicrosoftWav amw = new AudioMicrosoftWav(path);
            amw.CreateTempBodyMemory(AudioMicrosoftWav.Codec.IEEE_FLOAT, 32);
            float[,] aData = null;
            Basic.PcmConverter(Basic.PcmCodec.IEEE_FLOAT, amw.TempWaveBodyData, amw.NTotalSamples, (int)amw.Channels, Basic.PcmCodec.IEEE_FLOAT, ref aData);
            float[] aFlat = new float[aData.Length];
            Buffer.BlockCopy(aData, 0, aFlat, 0, aFlat.Length * sizeof(float));
            return (aFlat);
        }

        [Fact]
        public void Waveform_PointsFollowPeaksOfEachChannel() {
            string dir = NewDir();
            // Two stereo frames: channel 0 gets 16384 then 0, and channel 1 gets -8192 then 0.
            string src = WriteWav(Path.Combine(dir, "src.wav"), 1, 2, 16, Pcm16(16384, -8192, 0, 0));
            string ir = WriteWav(Path.Combine(dir, "ir.wav"), 1, 1, 16, Pcm16(32767, 0, -16384));
            MainForm.ImageViewInfo info = new MainForm.ImageViewInfo(null, new RectangleF(0, 0, 800, 200));

            info.CreateWaveImageInfo(src, MainForm.ImageViewInfo.WaveType.ORIGIN);
            Assert.Equal(2, info.NSrcCh);
            // 2chの中心は50と150、振幅は30
            Assert.Equal(50 - 15, info.SrcWavImages[0][1].Y);
            Assert.Equal(150 + 7.5f, info.SrcWavImages[1][0].Y);

            info.CreateWaveImageInfo(ir, MainForm.ImageViewInfo.WaveType.IMPULSE);
            Assert.Equal(1, info.NCh);
            // 1chの中心は100、振幅は80、右半分に描く
            Assert.Equal(new PointF(400 + 5, 100 - 80 * 32767 / 32768f), info.WavImages[0][1]);
            // The third impulse sample, -16384, is half of full scale, so the point is 0.5 × 80 =
            // 40 below the centre of 100.
            Assert.Equal(100 + 40, info.WavImages[0][4].Y);
        }

        [Fact]
        public void Reading_ConvertsPcmAndReadsBackExportedFile() {
            string dir = NewDir();
            // Unsigned 8-bit samples are centred on 128: 0 maps to -1, 128 to 0 and 255 to
            // 127/128.
            Assert.Equal(new[] { -1f, 0f, 127 / 128f }, ReadFloats(WriteWav(Path.Combine(dir, "u8.wav"), 1, 1, 8, new byte[] { 0, 128, 255 })));
            // Three little-endian 24-bit samples. 0x400000 is half of 8388608 and 0xC00000 is its
            // negative. 0xFFFFFF is -1, the smallest negative step.
            byte[] body24 = { 0x00, 0x00, 0x40, 0x00, 0x00, 0xC0, 0xFF, 0xFF, 0xFF };
            string path24 = WriteWav(Path.Combine(dir, "s24.wav"), 1, 1, 24, body24);
            Assert.Equal(new[] { 0.5f, -0.5f, -1f / 8388608 }, ReadFloats(path24));
            // 再生はファイル自身のコーデックで展開する
            AudioMicrosoftWav amw24 = new AudioMicrosoftWav(path24);
            amw24.CreateTempBodyMemory(amw24.WavCodec, amw24.Bits);
            // Expanding in the file's own codec and width must give back the body bytes unchanged.
            Assert.Equal(body24, amw24.TempWaveBodyData);

            // Three stereo frames. The value 1.5 lies outside ±1 and must survive the float
            // round-trip without clipping.
            float[,] aData = { { 0.25f, -0.75f }, { 1.5f, 0 }, { -0.125f, 0.5f } };
            byte[] body = null;
            Basic.PcmConverter(Basic.PcmCodec.IEEE_FLOAT, aData, Basic.PcmCodec.IEEE_FLOAT, ref body);
            AudioMicrosoftWav outAmw = new AudioMicrosoftWav();
            outAmw.AttachTempBodyMemory(44100, 2, AudioMicrosoftWav.Codec.IEEE_FLOAT, 32, body);
            outAmw.LLoops.Add(new AudioMicrosoftWav.LoopInfo { m_start = 1, m_end = 2 });
            outAmw.LMarkers.Add(new AudioMicrosoftWav.MarkerInfo { m_id = 7, m_position = 2 });
            string path = Path.Combine(dir, "out.wav");
            outAmw.ExportFile(path, AudioMicrosoftWav.ExportMode.WAVE_EXTENSIBLE, true, false);

            AudioMicrosoftWav amw = new AudioMicrosoftWav(path);
            Assert.Equal(AudioMicrosoftWav.Codec.IEEE_FLOAT, amw.WavCodec);
            Assert.Equal(32, amw.Bits);
            Assert.Equal(44100u, amw.SampleRates);
            // NTotalSamples counts frames, so 3 frames of 2 channels give 3.
            Assert.Equal(3, amw.NTotalSamples);
            Assert.Equal(new[] { 0.25f, -0.75f, 1.5f, 0, -0.125f, 0.5f }, ReadFloats(path));
            Assert.Equal(1, amw.LLoops[0].m_start);
            Assert.Equal(2, amw.LLoops[0].m_end);
            Assert.Equal(7u, amw.LMarkers[0].m_id);
            Assert.Equal(2, amw.LMarkers[0].m_position);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void Convolution_BlocksEqualDirectConvolution(int nIrCh) {
            const int WIN_SIZE = 8, N_SRC = 30, N_IR = 21;
            // The seed is nIrCh, so each case gets the same data on every run.
            Random rnd = new Random(nIrCh);
            float[,] src = new float[N_SRC, 2];
            float[,] ir = new float[N_IR, nIrCh];
            for (int ix = 0; ix < src.Length; ix++) {
                src[ix / 2, ix % 2] = (float)rnd.NextDouble() - 0.5f;
            }
            for (int ix = 0; ix < ir.Length; ix++) {
                ir[ix / nIrCh, ix % nIrCh] = (float)rnd.NextDouble() - 0.5f;
            }

            Convolution cv = new Convolution();
            Convolution.CrInfo info = new Convolution.CrInfo();
            cv.crInit(ref info, nIrCh, WIN_SIZE, N_IR, ir);
            // The buffer runs one window past the 50-sample full convolution, so the last block,
            // which starts at 48 and spans 8 samples, has room to be written.
            float[,] dst = new float[N_SRC + N_IR + WIN_SIZE, 2];
            // Blocks start at 0, 8, …, 48. Seven calls cover the 30 + 21 - 1 = 50 output samples.
            for (int pos = 0; pos < N_SRC + N_IR - 1; pos += WIN_SIZE) {
                cv.crProc(info, src, pos, dst, pos);
            }
            cv.crTerm(ref info);

            // The reference is direct linear convolution per channel; a one-channel impulse is
            // applied to both source channels.
            for (int ix = 0; ix < N_SRC + N_IR - 1; ix++) {
                for (int ch = 0; ch < 2; ch++) {
                    double expect = 0;
                    for (int k = 0; k < N_IR; k++) {
                        expect += (ix - k >= 0 && ix - k < N_SRC ? src[ix - k, ch] * ir[k, nIrCh == 1 ? 0 : ch] : 0);
                    }
                    Assert.InRange(dst[ix, ch], expect - 1e-5, expect + 1e-5);
                }
            }
        }
    }
}
