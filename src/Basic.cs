/*
 * Float helpers for max and clamping, plus two converters between a raw interleaved 32-bit float
 * body and a [sample, channel] array.
 */
using System;

namespace KLabAudio {
    public static class Basic {
        public enum PcmCodec {
            IEEE_FLOAT = 3
        }

        public static float Max(float a, float b) {
            return (a > b ? a : b);
        }

        /// <summary>
        /// 値をmin～maxに収める
        /// </summary>
        public static float Limit(float max, float min, float value) {
            // Arguments come max first: Limit(1, -1, 1.5) gives 1 and Limit(1, -1, -3) gives -1.
            return (value > max ? max : (value < min ? min : value));
        }

        /// <summary>
        /// インターリーブされた32Bit浮動小数のBodyを[サンプル, チャンネル]配列にする
        /// </summary>
        public static void PcmConverter(PcmCodec srcCodec, byte[] body, long nSmpls, int nCh, PcmCodec dstCodec, ref float[,] data) {
            data = new float[nSmpls, nCh];
            // BlockCopy moves raw bytes; a row-major float[,] stores data[s, ch] at s * nCh + ch,
            // the same order as interleaved frames, so the body must already hold 32-bit floats.
            Buffer.BlockCopy(body, 0, data, 0, (int)(nSmpls * nCh * sizeof(float)));
        }

        /// <summary>
        /// [サンプル, チャンネル]配列をインターリーブされた32Bit浮動小数のBodyにする
        /// </summary>
        public static void PcmConverter(PcmCodec srcCodec, float[,] data, PcmCodec dstCodec, ref byte[] body) {
            body = new byte[data.Length * sizeof(float)];
            Buffer.BlockCopy(data, 0, body, 0, body.Length);
        }
    }
}
