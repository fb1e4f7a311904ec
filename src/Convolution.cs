/*
 * Convolves a stereo signal with a mono or stereo impulse response block by block, using FFT
 * overlap-add. crInit sizes the FFT and builds the twiddle tables and IR spectra in a CrInfo;
 * crProc is then called once per block with positions advancing by winSize, and crTerm drops the
 * arrays. Each block packs left into the real part and right into the imaginary part, so one
 * complex FFT serves both channels, and MulIr splits the spectrum per channel, applies each IR and
 * recombines it. The tail that spills past a block is carried in the accumulator arrays to the
 * next call.
 */
using System;

namespace KLabAudio {
    /// <summary>
    /// FFTによるブロック畳込み(オーバーラップアド)
    /// </summary>
    public class Convolution {
        // 畳込み情報(crProcには値渡しされるので状態は参照で持つ)
        public class CrInfo {
            public int m_winSize;               // ブロックのサンプル数
            public int m_fftSize;               // FFTサイズ(winSize + nIr - 1以上の2の累乗)
            public double[][] m_aIrRe;          // 各チャンネルのインパルスレスポンスのスペクトル
            public double[][] m_aIrIm;
            public double[] m_accRe;            // 次のブロックへ持ち越す出力(実部:L 虚部:R)
            public double[] m_accIm;
            public double[] m_wrkRe;            // 作業領域
            public double[] m_wrkIm;
            public double[] m_cos;              // 回転因子
            public double[] m_sin;
        }

        /// <summary>
        /// インパルスレスポンス(nCh = 1 or 2)のスペクトルを作り、畳込みを始める
        /// </summary>
        public void crInit(ref CrInfo info, int nCh, int winSize, int nIrSmpls, float[,] ir) {
            // Smallest power of two, at least 2, that holds a full linear convolution of one
            // block; e.g. winSize 1024 and 3000 IR samples need 4023, giving 4096.
            int fftSize = 2;
            while (fftSize < winSize + nIrSmpls - 1) {
                fftSize *= 2;
            }
            info.m_winSize = winSize;
            info.m_fftSize = fftSize;
            // Only half a turn of twiddles is stored, since Fft indexes k * step, which stays
            // below fftSize / 2.
            info.m_cos = new double[fftSize / 2];
            info.m_sin = new double[fftSize / 2];
            for (int ix = 0; ix < fftSize / 2; ix++) {
                info.m_cos[ix] = Math.Cos(2 * Math.PI * ix / fftSize);
                info.m_sin[ix] = Math.Sin(2 * Math.PI * ix / fftSize);
            }
            info.m_aIrRe = new double[nCh][];
            info.m_aIrIm = new double[nCh][];
            for (int ch = 0; ch < nCh; ch++) {
                info.m_aIrRe[ch] = new double[fftSize];
                info.m_aIrIm[ch] = new double[fftSize];
                // The IR is zero-padded to fftSize with a zero imaginary part; ir must have at
                // least nCh columns.
                for (int ix = 0; ix < nIrSmpls; ix++) {
                    info.m_aIrRe[ch][ix] = ir[ix, ch];
                }
                Fft(info, info.m_aIrRe[ch], info.m_aIrIm[ch], false);
            }
            info.m_accRe = new double[fftSize];
            info.m_accIm = new double[fftSize];
            info.m_wrkRe = new double[fftSize];
            info.m_wrkIm = new double[fftSize];
        }

        /// <summary>
        /// srcのsrcPosからwinSizeサンプル(2ch)を畳込み、dstのdstPosへwinSizeサンプル出力する
        /// srcの終わりより先は0とする
        /// </summary>
        public void crProc(CrInfo info, float[,] src, long srcPos, float[,] dst, long dstPos) {
            int n = info.m_fftSize;
            double[] re = info.m_wrkRe, im = info.m_wrkIm;
            // Clearing both arrays zero-pads the block beyond winSize, so the circular FFT
            // convolution equals a linear one.
            Array.Clear(re, 0, n);
            Array.Clear(im, 0, n);
            long nSrc = src.GetLength(0);
            // Stops at the end of src, so a block past the end is all zero and only flushes the
            // carried tail; src needs two channel columns.
            for (int ix = 0; ix < info.m_winSize && srcPos + ix < nSrc; ix++) {
                re[ix] = src[srcPos + ix, 0];       // L : 実部
                im[ix] = src[srcPos + ix, 1];       // R : 虚部
            }
            Fft(info, re, im, false);

            // k と n-k の組ごとにスペクトルを2chに分け、インパルスレスポンスを掛けてまた1つにする
            for (int k = 0; k <= n / 2; k++) {
                // The mask maps k = 0 to itself; k = n/2 also pairs with itself, and both MulIr
                // calls then produce the same value.
                int nk = (n - k) & (n - 1);
                // Inputs are copied first because the first MulIr overwrites re[k] and im[k],
                // which the second call needs unchanged.
                double zkRe = re[k], zkIm = im[k], znRe = re[nk], znIm = im[nk];
                MulIr(info, k, zkRe, zkIm, znRe, znIm, out re[k], out im[k]);
                MulIr(info, nk, znRe, znIm, zkRe, zkIm, out re[nk], out im[nk]);
            }
            Fft(info, re, im, true);

            // 持ち越し分に足して先頭winSizeサンプルを出力し、残りを前に詰める
            for (int ix = 0; ix < n; ix++) {
                // The inverse is unscaled, hence the division by n; the real part holds left
                // output and the imaginary part right, as both IRs are real.
                info.m_accRe[ix] += re[ix] / n;
                info.m_accIm[ix] += im[ix] / n;
            }
            // Only the first winSize samples are complete; later ones still receive tails from
            // coming blocks.
            for (int ix = 0; ix < info.m_winSize; ix++) {
                dst[dstPos + ix, 0] = (float)info.m_accRe[ix];
                dst[dstPos + ix, 1] = (float)info.m_accIm[ix];
            }
            // Shifts left by winSize and zeroes the freed end, e.g. fftSize 4096 with winSize 1024
            // keeps 3072 carried samples.
            Array.Copy(info.m_accRe, info.m_winSize, info.m_accRe, 0, n - info.m_winSize);
            Array.Copy(info.m_accIm, info.m_winSize, info.m_accIm, 0, n - info.m_winSize);
            Array.Clear(info.m_accRe, n - info.m_winSize, info.m_winSize);
            Array.Clear(info.m_accIm, n - info.m_winSize, info.m_winSize);
        }

        /// <summary>
        /// 畳込みを終える
        /// </summary>
        public void crTerm(ref CrInfo info) {
            // After this, the CrInfo must go through crInit again before another crProc.
            info.m_aIrRe = null;
            info.m_aIrIm = null;
            info.m_accRe = null;
            info.m_accIm = null;
            info.m_wrkRe = null;
            info.m_wrkIm = null;
            info.m_cos = null;
            info.m_sin = null;
        }

        // Z = X0 + iX1 のk番目(znはn-k番目)を X0*H0 + iX1*H1 にする
        private static void MulIr(CrInfo info, int k, double zkRe, double zkIm, double znRe, double znIm, out double wRe, out double wIm) {
            double[] h0Re = info.m_aIrRe[0], h0Im = info.m_aIrIm[0];
            // With a single IR the last index is 0, so both channels use the same spectrum.
            double[] h1Re = info.m_aIrRe[info.m_aIrRe.Length - 1], h1Im = info.m_aIrIm[info.m_aIrIm.Length - 1];
            // Splits Z using the symmetry of real signals: X0 = (Z[k] + conj Z[n-k]) / 2 and X1 =
            // (Z[k] - conj Z[n-k]) / 2i.
            double x0Re = (zkRe + znRe) / 2, x0Im = (zkIm - znIm) / 2;
            double x1Re = (zkIm + znIm) / 2, x1Im = (znRe - zkRe) / 2;
            double y0Re = x0Re * h0Re[k] - x0Im * h0Im[k], y0Im = x0Re * h0Im[k] + x0Im * h0Re[k];
            double y1Re = x1Re * h1Re[k] - x1Im * h1Im[k], y1Im = x1Re * h1Im[k] + x1Im * h1Re[k];
            // Recombines as Y0 + i*Y1, so the inverse FFT puts channel 0 in the real part and
            // channel 1 in the imaginary part.
            wRe = y0Re - y1Im;
            wIm = y0Im + y1Re;
        }

        // 基数2のFFT(isInverseは1/nしない逆変換)
        private static void Fft(CrInfo info, double[] re, double[] im, bool isInverse) {
            // n must equal m_fftSize, a power of two, for the twiddle table to match.
            int n = re.Length;
            // Bit-reversal permutation: jx is a reversed counter advanced by carrying down from
            // the top bit; for n = 8, ix 1 pairs with 4 and 3 with 6.
            for (int ix = 1, jx = 0; ix < n; ix++) {
                int bit = n >> 1;
                for (; (jx & bit) != 0; bit >>= 1) {
                    jx ^= bit;
                }
                jx |= bit;
                // Swapping only when ix < jx exchanges each pair once.
                if (ix < jx) {
                    double t = re[ix]; re[ix] = re[jx]; re[jx] = t;
                    t = im[ix]; im[ix] = im[jx]; im[jx] = t;
                }
            }
            // Forward uses negative-angle twiddles, inverse positive.
            double sign = isInverse ? 1 : -1;
            for (int len = 2; len <= n; len <<= 1) {
                int half = len >> 1;
                // step scales the twiddle index so every stage reads the one table built for n.
                int step = n / len;
                for (int st = 0; st < n; st += len) {
                    for (int k = 0; k < half; k++) {
                        double wRe = info.m_cos[k * step], wIm = sign * info.m_sin[k * step];
                        int a = st + k, b = a + half;
                        double tRe = re[b] * wRe - im[b] * wIm;
                        double tIm = re[b] * wIm + im[b] * wRe;
                        re[b] = re[a] - tRe;
                        im[b] = im[a] - tIm;
                        re[a] += tRe;
                        im[a] += tIm;
                    }
                }
            }
        }
    }
}
