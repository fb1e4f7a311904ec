/*
 * Windows Forms front end that lists the WAV files of a source folder and an impulse-response
 * folder, draws their waveforms in one picture box, and plays either the raw source or the source
 * convolved with a chosen impulse response through the native AudioIO.dll. Selecting a list item
 * rebuilds point lists in ImageViewInfo under m_imageViewLock, and the Paint handler draws them.
 * The preview buttons disable the controls and start PrevUpdateCore on a worker thread. That
 * thread convolves the source in fixed windows, optionally scales the result to its peak, writes
 * it to a temp file and the output folder, then hands it to PreviewWav. PreviewWav copies the
 * samples and a PlayInfo block into unmanaged memory for AudioIOPlay, and the native end callback
 * frees them and re-enables the controls.
 */
using KLabUIProps;
using KLabAudio;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using static KLabAudio.Basic;
using System.Linq.Expressions;

namespace ConvolutionPlayer {
    public partial class MainForm : Form {
        /// <summary>
        /// Parameterless callback type handed to AudioIOSetStartEndCallback; the form keeps its
        /// instances in m_stDlg and m_edDlg so the garbage collector cannot reclaim them while
        /// native code may still call them.
        /// </summary>
        private delegate void ProcStartEndCR();

        /// <summary>
        /// Sequential block that PreviewWav copies into unmanaged memory with
        /// Marshal.StructureToPtr for AudioIOPlay; field order and each MarshalAs width set the
        /// native layout, so reordering or retyping one field shifts every field after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PlayInfo {
            [MarshalAs(UnmanagedType.I4)]
            public int m_sampleRate;           //(I) サンプルレート
            /// <summary>
            /// SysInt makes the pointer 4 or 8 bytes to match the process, and it holds the
            /// AllocHGlobal buffer that PreviewEdProc frees.
            /// </summary>
            [MarshalAs(UnmanagedType.SysInt)]
            public IntPtr m_pData;             //(I) Ｗａｖｅデータへのポインタ
            /// <summary>
            /// Holds one of the PCM_DATA_* codes that PreviewWav picks from the file's codec and
            /// bit depth.
            /// </summary>
            [MarshalAs(UnmanagedType.I4)]
            public int m_type;                 //(I) データタイプ
            [MarshalAs(UnmanagedType.I8)]
            public long m_nSmpls;              //(I) 総サンプルの数 
            [MarshalAs(UnmanagedType.I4)]
            public int m_nCh;                  //(I) チャンネル数
            /// <summary>
            /// PreviewWav sets both loop fields to -1 when the file carries no loop.
            /// </summary>
            [MarshalAs(UnmanagedType.I8)]
            public long m_stLoopSmpl;          //(I) ループ開始サンプル
            [MarshalAs(UnmanagedType.I8)]
            public long m_edLoopSmpl;          //(I) ループ終了サンプル
            [MarshalAs(UnmanagedType.I8)]
            public long m_nCurrentSmpls;       //(O) 再生サンプル
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct MarshalPlayInfo {
            [MarshalAs(UnmanagedType.I4)]
            public int m_sampleRate;           //(I) サンプルレート
            [MarshalAs(UnmanagedType.SysInt)]
            public IntPtr m_pData;             //(I) Ｗａｖｅデータへのポインタ
            [MarshalAs(UnmanagedType.I4)]
            public int m_type;                 //(I) データタイプ
            [MarshalAs(UnmanagedType.I8)]
            public long m_nSmpls;              //(I) 総サンプルの数 
            [MarshalAs(UnmanagedType.I4)]
            public int m_nCh;                  //(I) チャンネル数
            [MarshalAs(UnmanagedType.I8)]
            public long m_stLoopSmpl;          //(I) ループ開始サンプル
            [MarshalAs(UnmanagedType.I8)]
            public long m_edLoopSmpl;          //(I) ループ終了サンプル
            [MarshalAs(UnmanagedType.I8)]
            public long m_nCurrentSmpls;       //(O) 再生サンプル
        }

        /// <summary>
        /// Sample-format codes written to PlayInfo.m_type: PreviewWav maps integer PCM of 8, 16, 24
        /// and 32 bits to the first four and 32- or 64-bit float to the last two.
        /// </summary>
        private const int PCM_DATA_INT_8 = 0;
        private const int PCM_DATA_INT_16 = 1;
        private const int PCM_DATA_INT_24 = 2;
        private const int PCM_DATA_INT_32 = 3;
        private const int PCM_DATA_IEEE_32 = 4;
        private const int PCM_DATA_IEEE_64 = 5;

        /// <summary>
        /// AudioIOPlay receives twice this value, 16384, as its nSmpls argument.
        /// </summary>
        private const int DEFAULT_WINDOW_SIZE = 8192;

        private const int DEFAULT_HIGH_ANALYSIS_FREQ = 2000;
        // ビュー

        // PreviewImageView描画情報構造体
        public class ImageViewInfo {
            /// <summary>
            /// Chooses which slot CreateWaveImageInfo fills: ORIGIN draws in the left half, while
            /// IMPULSE and COMVOLUTION both draw in the right half and overlap there, told apart by
            /// pen colour.
            /// </summary>
            public enum WaveType {
                ORIGIN = 0,
                IMPULSE,
                COMVOLUTION
            }

            /// <summary>
            /// Static, so it is shared by every instance; the constructor only replaces it when it
            /// is given a non-null form.
            /// </summary>
            private static MainForm m_mf = null;

            // 描画スペース情報
            public RectangleF m_drawRect;

            // 波形描画データ
            private int m_nSrcSmpls = 0;                // ソースのサンプル数
            private int m_srcFreq = 0;                  // ソースのサンプリング周波数

            /// <summary>
            /// Stays 0 until a source file is loaded, and Paint loops over this count, so no source
            /// trace is drawn before then.
            /// </summary>
            private int m_nSrcCh = 0;
            /// <summary>
            /// Two arrays, one per channel slot, each holding a (min, max) point pair for every
            /// pixel column of the half-width drawing area.
            /// </summary>
            private PointF[][] m_aSrcWavImage;            // 各チャンネルの波形描画ポイントリスト
            // 波形描画データ(プレビュー周波数・サンプル数基準)

            private int m_nSmpls = 0;                   // 波形のサンプル数
            private int m_freq = 0;                     // 波形のサンプリング周波数

            /// <summary>
            /// Channel count of the impulse image; the convolution image has its own count in
            /// m_nPrevCh, but the two share m_nSmpls and m_freq.
            /// </summary>
            private int m_nCh = 0;
            private PointF[][] m_aWavImage;               // 各チャンネルの波形描画ポイントリスト
                                                          // 波形描画データ(フィルタリング周波数・サンプル数基準)

            private int m_nPrevCh = 0;
            private PointF[][] m_aPrevWavImage;           // 各チャンネルの波形描画ポイントリスト

            // 波形スペース－１
            public const float LEFT_SPACE = 10;
            public const float RIGHT_SPACE = 10;
            public const float WIDTH_SPACE = 20;
            /// <summary>
            /// Subtracted from the half- or quarter-height in m_aHRangeWav so peaks stop 20 pixels
            /// short of their lane edge.
            /// </summary>
            public const float TOP_SPACE = 20;              // REV:1.26
            public const float BOTTOM_SPACE = 20;
            public const float HEIGHT_SPACE = 40;
            // 波形スペース－２
            public const float ORIGIN_LEFT_SPACE = 10;
            public const float ORIGIN_RIGHT_SPACE = 5;      // REV:1.26
            /// <summary>
            /// Subtracted from half the drawing width to give WAVE_WIDTH.
            /// </summary>
            public const float ORIGIN_WIDTH_SPACE = 15;     // REV:1.26
            public const float PREV_LEFT_SPACE = 5;
            public const float PREV_RIGHT_SPACE = 10;       // REV:1.26
            public const float PREV_WIDTH_SPACE = 15;       // REV:1.26

            // 波系描画データ
            public float WAVE_WIDTH = 0;                   // 横幅
            /// <summary>
            /// Indexed [channel count - 1][channel]: mono uses one centre at half height, while
            /// stereo uses quarter and three-quarter height; for a 163-pixel-high rectangle that is
            /// 81.5, or 40.75 and 122.25.
            /// </summary>
            public float[][] m_aHCenterWav;        // 各チャンネルの高さ中央                                                                    
            /// <summary>
            /// Pixel height that full-scale amplitude reaches, indexed by channel count - 1; for a
            /// 163-pixel-high rectangle that is 81.5 - 20 = 61.5 for mono and 40.75 - 20 = 20.75
            /// for stereo.
            /// </summary>
            private float[] m_aHRangeWav;          // 各チャンネルの最大高

            /// <summary>
            /// ソースのチャンネル数を取得する
            /// </summary>
            public int NSrcCh {
                get {
                    return (m_nSrcCh);
                }
            }
            /// <summary>
            /// ソースの波形描画ポイントリストを取得する
            /// </summary>
            public PointF[][] SrcWavImages {
                // Returns the live arrays rather than copies; Paint reads them while holding
                // m_imageViewLock.
                get { return (m_aSrcWavImage); }
            }

            /// <summary>
            /// インパルスレスポンスのチャンネル数を取得する
            /// </summary>
            public int NCh {
                get { return (m_nCh); }
            }

            /// <summary>
            /// インパルスレスポンスの波形描画ポイントリストを取得する
            /// </summary>
            public PointF[][] WavImages {
                get { return (m_aWavImage); }
            }


            /// <summary>
            /// 畳込み結果のチャンネル数を取得する
            /// </summary>
            public int NPrevCh {
                get { return (m_nPrevCh); }
            }

            /// <summary>
            /// 畳込み結果の波形描画ポイントリストを取得する
            /// </summary>
            public PointF[][] PrevWavImages {
                get { return (m_aPrevWavImage); }
            }

            /// <summary>
            /// 波形描画データを作る
            /// </summary>
            public ImageViewInfo(MainForm mf, RectangleF rect) {
                // Keeps the previously stored form when null is passed, so a later instance never
                // clears it.
                m_mf = mf != null ? mf : m_mf;
                m_drawRect = rect;
                // Half the drawing width minus 15, never below 0; for an 813-pixel width that
                // gives 391.5, so each point array holds (int)391.5 * 2 = 782 points.
                WAVE_WIDTH = Max(0, m_drawRect.Width / 2f - ORIGIN_WIDTH_SPACE);

                this.m_nSrcCh = 0;
                // Two channel slots are always allocated, enough for the mono and stereo layouts
                // that m_aHCenterWav and m_aHRangeWav support.
                this.m_aSrcWavImage = new PointF[][] {
                    new PointF[(int)WAVE_WIDTH * 2],
                    new PointF[(int)WAVE_WIDTH * 2]
                };
                foreach (var wd in m_aSrcWavImage) Array.Clear(wd, 0, wd.Length);

                this.m_nCh = 0;
                this.m_aWavImage = new PointF[][] {
                    new PointF[(int)WAVE_WIDTH * 2],
                    new PointF[(int)WAVE_WIDTH * 2]
                };
                foreach (var wd in m_aWavImage) Array.Clear(wd, 0, wd.Length);

                this.m_nPrevCh = 0;
                this.m_aPrevWavImage = new PointF[][] {
                    new PointF[(int)WAVE_WIDTH * 2],
                    new PointF[(int)WAVE_WIDTH * 2]
                };
                foreach (var wd in m_aPrevWavImage) Array.Clear(wd, 0, wd.Length);

                this.m_aHCenterWav = new float[][] {
                    new float[] { rect.Height / 2 },
                    new float[] { rect.Height / 4 * 1, rect.Height / 4 * 3 }
                };
                this.m_aHRangeWav = new float[] {
                    rect.Height / 2 - TOP_SPACE,
                    rect.Height / 4 - TOP_SPACE
                };
            }


            /// <summary>
            /// Loads the file at path, records its sample count, rate and channels in the fields
            /// that belong to waveType, then reduces every sample to per-column minimum and maximum
            /// points. A path that does not exist does nothing and leaves the previous image in
            /// place.
            /// </summary>
            public void CreateWaveImageInfo(string path, WaveType waveType) {
                if (File.Exists(path)) {
                    AudioMicrosoftWav amw = new AudioMicrosoftWav(path);
                    // Expands the body as 32-bit float so that PcmConverter always receives one
                    // uniform format, whatever the file's own encoding is.
                    amw.CreateTempBodyMemory(AudioMicrosoftWav.Codec.IEEE_FLOAT, 32);

                    // The source keeps its own counts, but impulse and convolution share m_nSmpls
                    // and m_freq, so loading one of them overwrites the other's length and rate
                    // while each keeps its own channel count.
                    if (waveType == WaveType.ORIGIN) {
                        m_nSrcSmpls = (int)amw.NTotalSamples;
                        m_srcFreq = (int)amw.SampleRates;
                        m_nSrcCh = (int)(amw.Channels);
                    } else {
                        m_nSmpls = (int)amw.NTotalSamples;
                        m_freq = (int)amw.SampleRates;
                        if (waveType == WaveType.IMPULSE) {
                            m_nCh = (int)(amw.Channels);
                        } else if (waveType == WaveType.COMVOLUTION) {
                            m_nPrevCh = (int)(amw.Channels);
                        }
                    }

                    int nSmpls = (waveType == WaveType.ORIGIN ? m_nSrcSmpls : m_nSmpls);        // 実数
                    int nCh = (waveType == WaveType.IMPULSE ? m_nCh :
                            (waveType == WaveType.ORIGIN ? m_nSrcCh : m_nPrevCh));              // 実数

                    float[,] pDataBody = null; // 32Bit浮動小数配列
                    // Fills pDataBody as a [sample, channel] float array that the loop below
                    // indexes.
                    PcmConverter(PcmCodec.IEEE_FLOAT, amw.TempWaveBodyData, nSmpls, nCh, PcmCodec.IEEE_FLOAT, ref pDataBody);

                    // Remembers the column of the previous sample; when the column changes, the
                    // min and max reset so each column gathers only its own samples.
                    int oldIX = -1;
                    // Both extremes start at 0, so every column's segment always reaches the
                    // centre line.
                    float[] aMaxHRange = new float[nCh];
                    float[] aMinHRange = new float[nCh];

                    Array.Clear(aMaxHRange, 0, aMaxHRange.Length);
                    Array.Clear(aMinHRange, 0, aMinHRange.Length);

                    // ソースイメージ情報を作る
                    PointF[][] aWavImage = (waveType == WaveType.IMPULSE ? m_aWavImage : (waveType == WaveType.ORIGIN ? m_aSrcWavImage : (m_aPrevWavImage)));
                    // Skips drawing when WAVE_WIDTH came out as 0 and the arrays are empty.
                    if (aWavImage[0].Length > 0 && aWavImage[1].Length > 0) {

                        // Wipes the old image first, so a shorter file leaves no columns from the
                        // one drawn before it.
                        Array.Clear(aWavImage[0], 0, aWavImage[0].Length);
                        Array.Clear(aWavImage[1], 0, aWavImage[1].Length);

                        // This local shadows the class constant: 10 pixels for the source on the
                        // left, 5 for the right half.
                        float LEFT_SPACE = waveType == WaveType.ORIGIN ? ImageViewInfo.ORIGIN_LEFT_SPACE : ImageViewInfo.PREV_LEFT_SPACE;
                        // The source is drawn from x = 0, and the impulse and convolution start at
                        // half the drawing width.
                        float xLPos = waveType == WaveType.ORIGIN ? 0 : m_drawRect.Width / 2;
                        // When there are more samples than columns, each sample maps to column ix
                        // * ((L - 2) / 2) / (nSmpls - 1) in 64-bit math; with L = 782 and 48000
                        // samples, ix 24000 lands in column 195 and the last sample in column 390.
                        // Shorter files use one column per sample.
                        for (int ix = 0; ix < nSmpls; ix++) {
                            // ポイントリストのどこに入れ込むか計算する
                            int ixImage = (nSmpls > aWavImage[0].Length / 2 ? (int)(ix * ((aWavImage[0].Length - 2L) / 2L) / (nSmpls - 1L)) : ix);

                            if (oldIX != ixImage) {
                                Array.Clear(aMaxHRange, 0, aMaxHRange.Length);
                                Array.Clear(aMinHRange, 0, aMinHRange.Length);
                            }
                            oldIX = ixImage;

                            for (int ch = 0; ch < nCh; ch++) {
                                // The sample is passed through Limit with the bounds 1 and -1 and
                                // then scaled by the lane height for this channel count, so 0.5 in
                                // mono becomes 30.75 pixels.
                                float value = m_aHRangeWav[nCh - 1] * Limit(1, -1, pDataBody[ix, ch]);

                                bool isSet = false;
                                // isSet turns true only when this sample widens the column's
                                // range, and only then is the column's point pair rewritten.
                                if (aMaxHRange[ch] < value) {
                                    aMaxHRange[ch] = value;
                                    isSet = true;
                                }
                                if (aMinHRange[ch] > value) {
                                    aMinHRange[ch] = value;
                                    isSet = true;
                                }

                                if (isSet) {     // REV:1.26
                                    // Screen y grows downward, so each point is centre minus
                                    // amplitude; the even entry holds the minimum and the odd
                                    // entry the maximum, and Paint joins them into one vertical
                                    // segment.
                                    aWavImage[ch][(ixImage * 2) + 0] = new PointF(xLPos + LEFT_SPACE + ixImage, m_aHCenterWav[nCh - 1][ch] - aMinHRange[ch]);
                                    aWavImage[ch][(ixImage * 2) + 1] = new PointF(xLPos + LEFT_SPACE + ixImage, m_aHCenterWav[nCh - 1][ch] - aMaxHRange[ch]);
                                }
                            }
                        }
                    }

                    amw.Dispose();
                }
            }

        }




        /// <summary>
        /// Created in MainForm_Load from the picture box's DisplayRectangle at that moment, which
        /// fixes the column count and lane heights.
        /// </summary>
        private ImageViewInfo m_imageViewInfo;                                            // 画像イメージ表示情報
        /// <summary>
        /// Serialises the selection handlers' rebuilds of m_imageViewInfo with the Paint handler's
        /// reads.
        /// </summary>
        private object m_imageViewLock = new object();

        /// <summary>
        /// Lets the static native callbacks PreviewStProc, PreviewEdProc and PreviewWav reach this
        /// form's fields and controls.
        /// </summary>
        private static MainForm m_mf;                                                    // 自分のインスタンスをスタティック変数で保持

        private Pen m_gaugePen = new Pen(Color.Cyan);
        /// <summary>
        /// Row 0 draws the source, row 1 the impulse and row 2 the convolution; the column is the
        /// channel index. Rows 1 and 2 have lower alpha because they overlap in the right half.
        /// </summary>
        private Pen[][] m_aWavPen =
        {
                new Pen[] {
                    new Pen(Color.FromArgb(255, Color.LightSkyBlue)),
                    new Pen(Color.FromArgb(255, Color.PaleVioletRed)),
                },
                new Pen[] {
                    new Pen(Color.FromArgb(192, Color.LightSkyBlue)),
                    new Pen(Color.FromArgb(192, Color.PaleVioletRed)),
                },
                new Pen[] {
                    new Pen(Color.FromArgb(224, Color.LightGoldenrodYellow)),
                    new Pen(Color.FromArgb(224, Color.HotPink)),
                }
        };

        /// <summary>
        /// Font for the two caption strings drawn at the top of the picture box.
        /// </summary>
        private Font m_rubiFont = new Font("MS UI Gothic", 9, FontStyle.Regular);
        private Brush m_rubiBrush = new SolidBrush(Color.Cyan);

        private FolderSelectDialogEx folderBrowserDialogSourceEx = new FolderSelectDialogEx();
        /// <summary>
        /// When true and the set is not empty, the next rebuild of the source list shows only files
        /// in m_hDADSourceFiles; the rebuild then clears the flag, so the filter applies once.
        /// </summary>
        private bool m_isDADSource = false;
        /// <summary>
        /// Written on the UI thread by PrevUpdateThreadStart before the worker starts, then read by
        /// PrevUpdateCore.
        /// </summary>
        private string m_srcFilePath;
        private HashSet<string> m_hDADSourceFiles = null;

        private FolderSelectDialogEx folderBrowserDialogIrEx = new FolderSelectDialogEx();
        /// <summary>
        /// Same one-shot filter flag as m_isDADSource, applied to the impulse list.
        /// </summary>
        private bool m_isDADIr = false;
        /// <summary>
        /// Copied from m_prevIrFile on the UI thread before the worker starts, and empty in source
        /// preview.
        /// </summary>
        private string m_irFilePath;
        private HashSet<string> m_hDADIrFiles = null;

        private FolderSelectDialogEx folderBrowserDialogOutputEx = new FolderSelectDialogEx();

        private object m_textBoxSourceLock = new object();
        private object m_textBoxIrLock = new object();



        private object m_procThrLock = new object();

        /// <summary>
        /// Held as fields so the delegates stay reachable for as long as the form lives, which the
        /// native library needs while it may still call them.
        /// </summary>
        private ProcStartEndCR m_stDlg;
        private ProcStartEndCR m_edDlg;

        /// <summary>
        /// Used twice: first as the convolution input in PrevUpdateCore, then as the file being
        /// played in PreviewWav; PreviewEdProc disposes it when playback ends.
        /// </summary>
        private AudioMicrosoftWav m_prevAmw = null;
        private AudioMicrosoftWav m_irAmw = null;
        /// <summary>
        /// A struct, so every method edits a copy and PreviewWav stores the filled copy back here
        /// before marshaling it.
        /// </summary>
        private PlayInfo m_prevPlayInfo;
        /// <summary>
        /// Empty in source preview; shown in the play and completion status messages.
        /// </summary>
        private string m_prevIrFile = "";
        /// <summary>
        /// Set in PreviewWav just before AudioIOPlay; PreviewStProc updates the status only once it
        /// is non-empty.
        /// </summary>
        private string m_prevTempPath = "";
        /// <summary>
        /// Empty in source preview, in which case Paint shows "(No Select)" for the convolution and
        /// skips its trace.
        /// </summary>
        private string m_outputFile = "";
        private bool m_isSrcPreview = false;
        private bool m_isNormalize = false;

        /// <summary>
        /// Unmanaged copy of m_prevPlayInfo passed to AudioIOPlay; PreviewEdProc frees it and
        /// resets it to IntPtr.Zero.
        /// </summary>
        private IntPtr m_pUnmanagedPrevPlayInfo = IntPtr.Zero;
        /// <summary>
        /// Held by both preview buttons around PrevUpdateThreadStart.
        /// </summary>
        private object m_prevUpdateThrLock = new object();
        private Thread m_prevUpdateThr = null;
        public MainForm() {

            InitializeComponent();
        }
        /// <summary>
        /// Sets paint styles, creates the image state, fills the three folders with defaults,
        /// overrides them from config.txt, then registers the native callbacks before AudioIOInit.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e) {
            this.SetStyle(ControlStyles.ResizeRedraw, true);
            this.SetStyle(ControlStyles.DoubleBuffer, true);
            this.SetStyle(ControlStyles.UserPaint, true);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.groupBoxOutput.AllowDrop = true;
            // Must be set before the native callbacks are registered, because they reach the form
            // only through this static.
            m_mf = this;        // 自分のアドレスを保存

            m_hDADSourceFiles = new HashSet<string>();  // Dragn&Drop Source ファイル群
            m_hDADIrFiles = new HashSet<string>();  // Dragn&Drop Ir ファイル群

            // 画像イメージの情報を保持するオブジェクトを作る
            m_imageViewInfo = new ImageViewInfo(
                this,
                pictureBoxImageView.DisplayRectangle
            );

            // 設定ファイルパス
            string pathCfg = Path.Combine(Application.StartupPath, "config.txt");

            // デフォルトフォルダ設定
            this.textBoxSource.Text = System.IO.Path.Combine(Application.StartupPath, @"source");
            // Assigning Text on the line above already raised TextChanged, which lists files only
            // if the folder exists, so a folder created here starts with an empty list until a
            // later assignment.
            if (!Directory.Exists(this.textBoxSource.Text)) {
                Directory.CreateDirectory(this.textBoxSource.Text);
            }

            this.textBoxIr.Text = System.IO.Path.Combine(Application.StartupPath, @"impulse");
            if (!Directory.Exists(this.textBoxIr.Text)) {
                Directory.CreateDirectory(this.textBoxIr.Text);
            }

            this.textBoxOutput.Text = System.IO.Path.Combine(Application.StartupPath, @"output");
            if (!Directory.Exists(this.textBoxOutput.Text)) {
                Directory.CreateDirectory(this.textBoxOutput.Text);
            }

            // Default that a config line "isNormalize=..." may override.
            checkBoxNormalize.Checked = true;

            // 設定を呼び出す
            if (File.Exists(pathCfg)) {
                // Each line is split on comma, '=', CR and LF with empty pieces dropped, so
                // "source=C:\wav" gives ["source", "C:\wav"]; a value containing a comma keeps
                // only the part before it.
                StreamReader sr = null;
                try {
                    sr = new StreamReader(pathCfg);
                    while (!sr.EndOfStream) {
                        // 読み込んだ1行をカンマ毎に分けて配列に格納する
                        string[] words = sr.ReadLine().Split(new string[] { ",", "=", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

                        string path = "";
                        // Keys are compared in lower case, so "isNormalize" written by FormClosing
                        // matches "isnormalize"; an empty line yields no words, throws on words[0]
                        // and ends reading through the catch below.
                        switch (words[0].ToLower()) {
                            case "source":
                                path = words[1];
                                // A folder named in config is used only if it still exists;
                                // otherwise the default assigned above stays.
                                this.textBoxSource.Text = (Directory.Exists(path) ? path : textBoxSource.Text);
                                break;

                            case "impulse":
                                path = words[1];
                                this.textBoxIr.Text = (Directory.Exists(path) ? path : textBoxIr.Text);
                                break;

                            case "output":
                                path = words[1];
                                this.textBoxOutput.Text = (Directory.Exists(path) ? path : textBoxOutput.Text);
                                break;

                            case "isnormalize":
                                // Convert.ToBoolean accepts "True" or "False" in any case; any
                                // other text throws and stops reading the remaining lines.
                                this.checkBoxNormalize.Checked = Convert.ToBoolean(words[1]);
                                break;

                            case "volume":
                                // The designer sets no Minimum or Maximum, so the default 0 to 100
                                // range applies and a value outside it throws; a valid value
                                // raises ValueChanged, which forwards it to AudioIOSetVolume.
                                this.numericUpDownVolume.Value = Convert.ToInt32(words[1]);
                                break;

                            default:
                                break;
                        }
                    }

                } catch (Exception) {
                } finally {
                    if (sr != null) {
                        sr.Close();
                        sr = null;
                    }
                }
            }


            m_stDlg = new ProcStartEndCR(MainForm.PreviewStProc);
            m_edDlg = new ProcStartEndCR(MainForm.PreviewEdProc);

            // Callbacks are registered before AudioIOInit so they are already in place once the
            // native side is initialised.
            AudioIOSetStartEndCallback(m_stDlg, m_edDlg);

            AudioIOInit(this.Handle);

        }

        /// <summary>
        /// Shuts down native audio first, then rewrites config.txt in the key=value form that
        /// MainForm_Load parses.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e) {
            AudioIOTerm();

            // 設定ファイルパス
            string pathCfg = Path.Combine(Application.StartupPath, "config.txt");

            // 設定を保存する
            StreamWriter sw = null;
            try {
                // false overwrites the previous file instead of appending to it.
                sw = new StreamWriter(pathCfg, false);
                sw.WriteLine("source=" + this.textBoxSource.Text);
                sw.WriteLine("impulse=" + this.textBoxIr.Text);
                sw.WriteLine("output=" + this.textBoxOutput.Text);
                // bool.ToString gives "True" or "False", which Convert.ToBoolean reads back on the
                // next start.
                sw.WriteLine("isNormalize=" + this.checkBoxNormalize.Checked.ToString());
                sw.WriteLine("volume=" + Convert.ToInt32(this.numericUpDownVolume.Value).ToString());
            } catch (Exception ex) {
            } finally {
                if (sw != null) {
                    sw.Close();
                    sw = null;
                }
            }
        }
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e) {

        }
        /// <summary>
        /// Rebuilds the source list from the top-level *.wav files of the folder in the text box;
        /// each item's Name holds the full path used later for loading, and its Text shows only the
        /// file name.
        /// </summary>
        private void textBoxSource_TextChanged(object sender, EventArgs e) {
            lock (m_textBoxSourceLock) {
                string path = ((TextBox)sender).Text;
                if (Directory.Exists(path)) {
                    string[] files = Directory.GetFiles(path, "*.wav", System.IO.SearchOption.TopDirectoryOnly);
                    // The list is cleared only after the folder is confirmed to exist, so a
                    // missing folder leaves the old list showing.
                    listViewSource.Items.Clear();
                    // Selecting the first item below raises SelectedIndexChanged, which draws that
                    // file's waveform in the left half.
                    if (files != null && files.Length > 0) {
                        foreach (var filename in files) {
                            // The filter applies only when the drop flag is set and the set is not
                            // empty; in every other case all files are listed.
                            if (!m_isDADSource || m_hDADSourceFiles.Count <= 0 || m_hDADSourceFiles.Contains(filename)) {
                                ListViewItem lvi = new ListViewItem(Path.GetFileName(filename));
                                lvi.Name = filename;
                                listViewSource.Items.Add(lvi);
                            }
                        }

                        // 先頭を選択する
                        listViewSource.Items[0].Selected = true;
                        listViewSource.Refresh();
                    }
                }
                // Clears the drop flag after every rebuild, found or not, so it affects one
                // rebuild only.
                m_isDADSource = false;
            }
        }
        /// <summary>
        /// Opens the folder dialog at the current folder when it exists; on OK it clears the drop
        /// set so the new folder is listed unfiltered, and the Text assignment triggers the
        /// rebuild.
        /// </summary>
        private void buttonSource_Click(object sender, EventArgs e) {
            string path = "";
            try {
                path = textBoxSource.Text;
                if (Directory.Exists(path)) {
                    folderBrowserDialogSourceEx.Path = path;
                }
            } catch (Exception ex) { }
            if (folderBrowserDialogSourceEx.ShowDialog() == DialogResult.OK) {
                m_hDADSourceFiles.Clear();
                textBoxSource.Text = folderBrowserDialogSourceEx.Path;
            }
        }

        /// <summary>
        /// Same rebuild as the source list, for the impulse folder, except that the list is cleared
        /// before the file search.
        /// </summary>
        private void textBoxIr_TextChanged(object sender, EventArgs e) {
            lock (m_textBoxIrLock) {
                string path = ((TextBox)sender).Text;
                if (Directory.Exists(path)) {
                    listViewIr.Items.Clear();
                    string[] files = Directory.GetFiles(path, "*.wav", System.IO.SearchOption.TopDirectoryOnly);
                    if (files != null && files.Length > 0) {
                        foreach (var filename in files) {
                            // Same one-shot drop filter as the source list, using m_hDADIrFiles.
                            if (!m_isDADIr || m_hDADIrFiles.Count <= 0 || m_hDADIrFiles.Contains(filename)) {
                                ListViewItem lvi = new ListViewItem(Path.GetFileName(filename));
                                lvi.Name = filename;
                                listViewIr.Items.Add(lvi);
                            }
                        }
                        // 先頭を選択する
                        listViewIr.Items[0].Selected = true;
                        listViewIr.Refresh();
                    }
                }
                m_isDADIr = false;
            }
        }
        /// <summary>
        /// On OK, clears the impulse drop set and assigns the chosen folder, which rebuilds the
        /// impulse list.
        /// </summary>
        private void buttonIr_Click(object sender, EventArgs e) {
            string path = "";
            try {
                path = textBoxIr.Text;
                if (Directory.Exists(path)) {
                    folderBrowserDialogIrEx.Path = path;
                }
            } catch (Exception ex) { }
            if (folderBrowserDialogIrEx.ShowDialog() == DialogResult.OK) {
                m_hDADIrFiles.Clear();
                textBoxIr.Text = folderBrowserDialogIrEx.Path;
            }
        }

        /// <summary>
        /// Only updates the output folder text; nothing is rebuilt because no list is tied to it.
        /// </summary>
        private void buttonOutput_Click(object sender, EventArgs e) {
            string path = "";
            try {
                path = textBoxOutput.Text;
                if (Directory.Exists(path)) {
                    folderBrowserDialogOutputEx.Path = path;
                }
            } catch (Exception ex) { }
            if (folderBrowserDialogOutputEx.ShowDialog() == DialogResult.OK) {
                textBoxOutput.Text = folderBrowserDialogOutputEx.Path;
            }
        }


        /// <summary>
        /// Captures every input the worker needs into fields on the UI thread, resets the progress
        /// bar, and starts PrevUpdateCore; returns true only when a thread was started.
        /// </summary>
        private bool PrevUpdateThreadStart(bool isSrcPreview, bool isNormalize) {
            bool retc = false;
            if (m_prevUpdateThr == null || (m_prevUpdateThr.ThreadState & ThreadState.Running) == 0) {
                // Both callers check the selection counts before taking the lock, so
                // SelectedItems[0] is reached only with a selection present.
                if (isSrcPreview || listViewSource.SelectedItems.Count > 0) {
                    m_srcFilePath = listViewSource.SelectedItems[0].Name;
                    // Source preview clears the impulse and output names, so the worker plays the
                    // source file as it is and Paint shows no convolution.
                    if (isSrcPreview) {
                        m_prevIrFile = "";
                        m_outputFile = "";
                    } else {
                        // The output path is the output folder plus the source file name, so each
                        // run overwrites any same-named file there.
                        m_prevIrFile = listViewIr.SelectedItems[0].Name;
                        m_outputFile = System.IO.Path.Combine(textBoxOutput.Text, Path.GetFileName(m_srcFilePath));
                    }
                    m_irFilePath = m_prevIrFile;
                    m_isSrcPreview = isSrcPreview;
                    m_isNormalize = isNormalize;

                    // A 0 to 1 range; the worker switches to marquee while it works and fills the
                    // bar when done.
                    progressBarProcess.Value = 0;
                    progressBarProcess.Minimum = 0;
                    progressBarProcess.Maximum = 1;
                    progressBarProcess.Refresh();

                    toolStripStatusLabelMainForm.Text = "Status : Pre Process Source Files";

                    // A 1 MiB stack; the thread is not marked as background, so the process keeps
                    // running until it finishes.
                    m_prevUpdateThr = new Thread(PrevUpdateCore, 1024 * 1024);
                    m_prevUpdateThr.Priority = ThreadPriority.Normal;
                    m_prevUpdateThr.Start();

                    retc = true;
                }
            }
            return (retc);
        }

        /// <summary>
        /// Disables every input before trying to start; if no thread starts they are re-enabled
        /// here, and otherwise the abort path in PrevUpdateCore or PreviewEdProc re-enables them.
        /// </summary>
        private void buttonSourcePreview_Click(object sender, EventArgs e) {
            bool isOk = false;
            this.groupBoxIr.Enabled = false;
            this.groupBoxSource.Enabled = false;
            this.textBoxOutput.Enabled = false;
            this.buttonOutput.Enabled = false;
            this.numericUpDownVolume.Enabled = false;
            if (listViewSource.SelectedItems.Count > 0) {
                lock (m_prevUpdateThrLock) {
                    isOk = PrevUpdateThreadStart(true, checkBoxNormalize.Checked);
                }
            }
            if (!isOk) {
                this.groupBoxIr.Enabled = true;
                this.groupBoxSource.Enabled = true;
                this.textBoxOutput.Enabled = true;
                this.buttonOutput.Enabled = true;
                this.numericUpDownVolume.Enabled = true;
                this.progressBarProcess.Style = ProgressBarStyle.Blocks;
            }
        }

        private void buttonStopPreview_Click(object sender, EventArgs e) {
            // Asks the native player to stop; the controls stay disabled until PreviewEdProc or
            // the worker's abort path re-enables them.
            AudioIOStop();
        }


        /// <summary>
        /// Same flow as the source preview, but both a source and an impulse must be selected, and
        /// the worker convolves before playing.
        /// </summary>
        private void buttonIrPostPreview_Click(object sender, EventArgs e) {
            bool isOk = false;
            this.groupBoxIr.Enabled = false;
            this.groupBoxSource.Enabled = false;
            this.textBoxOutput.Enabled = false;
            this.buttonOutput.Enabled = false;
            this.numericUpDownVolume.Enabled = false;
            if (listViewSource.SelectedItems.Count > 0 && listViewIr.SelectedItems.Count > 0) {
                lock (m_prevUpdateThrLock) {
                    isOk = PrevUpdateThreadStart(false, checkBoxNormalize.Checked);
                }
            }
            if (!isOk) {
                this.groupBoxIr.Enabled = true;
                this.groupBoxSource.Enabled = true;
                this.textBoxOutput.Enabled = true;
                this.buttonOutput.Enabled = true;
                this.numericUpDownVolume.Enabled = true;
                this.progressBarProcess.Style = ProgressBarStyle.Blocks;
            }
        }

        /// <summary>
        /// Runs on the worker thread. The do/while(false) block lets each break skip to the abort
        /// block at the end, and the method returns early only when PreviewWav starts playback. All
        /// control access is posted to the UI thread with BeginInvoke.
        /// </summary>
        private void PrevUpdateCore() {
            string prevPath = "";
            do {
                try {
                    // BeginInvoke throws once the form's handle is gone, for example after the
                    // window closes, and that throw ends the work through the abort path.
                    progressBarProcess.BeginInvoke(new MethodInvoker(delegate () {
                        this.progressBarProcess.Style = ProgressBarStyle.Marquee;
                        this.progressBarProcess.Value = this.progressBarProcess.Maximum;
                    }));
                } catch (Exception) {
                    break;
                }

                // Source preview skips convolution entirely and plays the selected file as it is.
                if (m_isSrcPreview) {
                    if (m_srcFilePath == null || m_srcFilePath == "") {
                        break;
                    } else {
                        prevPath = m_srcFilePath;
                    }
                } else {
                    try {
                        BeginInvoke(new MethodInvoker(delegate () {
                            toolStripStatusLabelMainForm.Text = "Status : Skip Pre Process Source Files";
                        }));
                    } catch (Exception) {
                        break;
                    }

                    // インパルスレスポンスを読み込む
                    this.m_irAmw = new AudioMicrosoftWav(m_irFilePath);
                    // The impulse response is converted to 32-bit float and then into a [sample,
                    // channel] array for crInit.
                    this.m_irAmw.CreateTempBodyMemory(AudioMicrosoftWav.Codec.IEEE_FLOAT, 32);
                    Single[,] irData = null;
                    PcmConverter(PcmCodec.IEEE_FLOAT, m_irAmw.TempWaveBodyData, m_irAmw.NTotalSamples,
                        (int)m_irAmw.Channels, PcmCodec.IEEE_FLOAT, ref irData);

                    Convolution cv = new Convolution();
                    Convolution.CrInfo info = new Convolution.CrInfo();

                    // Number of samples fed to each crProc call and the step by which the output
                    // write position advances.
                    long WIN_SIZE = 32768;      // ウィンドウ窓サイズ
                    // Multiplies every output sample; at 1.0 it leaves values unchanged, and the
                    // peak scaling happens later through normCoef.
                    float NORMALIZE_VAL = 1.0f;         // 正規化定数

                    cv.crInit(ref info, (int)m_irAmw.Channels, (int)WIN_SIZE,
                        (int)m_irAmw.NTotalSamples, irData);

                    // パスを入力して再生する
                    this.m_prevAmw = new AudioMicrosoftWav(m_srcFilePath);
                    this.m_prevAmw.CreateTempBodyMemory(AudioMicrosoftWav.Codec.IEEE_FLOAT, 32);
                    Single[,] prevData32 = null;
                    Single[,] crProcWrkData32 = null;
                    PcmConverter(PcmCodec.IEEE_FLOAT, m_prevAmw.TempWaveBodyData, m_prevAmw.NTotalSamples,
                        (int)m_prevAmw.Channels, PcmCodec.IEEE_FLOAT, ref prevData32);
                    // The work buffer is always two channels and source + impulse samples long,
                    // with the tail left zero; a mono source is copied into both channels, and a
                    // wider one contributes only its first two.
                    if (this.m_prevAmw.Channels == 1) {
                        crProcWrkData32 = new Single[this.m_prevAmw.NTotalSamples + this.m_irAmw.NTotalSamples, 2];
                        Array.Clear(crProcWrkData32, 0, crProcWrkData32.Length);
                        for (int n = 0; n < 2; n++) {
                            for (int ix = 0; ix < (int)m_prevAmw.NTotalSamples; ix++) {
                                crProcWrkData32[ix, n] = prevData32[ix, 0];
                            }
                        }
                    } else {
                        crProcWrkData32 = new Single[this.m_prevAmw.NTotalSamples + this.m_irAmw.NTotalSamples, 2];
                        Array.Clear(crProcWrkData32, 0, crProcWrkData32.Length);
                        for (int n = 0; n < 2; n++) {
                            for (int ix = 0; ix < (int)m_prevAmw.NTotalSamples; ix++) {
                                crProcWrkData32[ix, n] = prevData32[ix, n];
                            }
                        }
                    }


                    PlayInfo playData = this.m_prevPlayInfo;
                    playData.m_sampleRate = (int)this.m_prevAmw.SampleRates;
                    playData.m_type = PCM_DATA_IEEE_32;


                    // Running peak of absolute output values, used for normalisation.
                    Single normVal = 0;
                    // Source samples still to feed, counted down in WIN_SIZE steps.
                    long stSmpl = m_prevAmw.NTotalSamples;
                    // Read position in the work buffer for the next crProc call.
                    long crProcSrcSmpl = 0;

                    long crRemSmpl = 0;
                    long crProcSrcRemSmpl = 0;
                    // Output samples still to produce: source length plus impulse length.
                    long crProcDstSmpl = this.m_prevAmw.NTotalSamples + this.m_irAmw.NTotalSamples;
                    // Write position in pDstData for the next block.
                    long crProcWkSmpl = 0;

                    // Zero block fed once the source is used up, so the convolution tail still
                    // gets produced.
                    Single[,] dummy = new Single[(int)m_irAmw.NTotalSamples, 2];
                    Array.Clear(dummy, 0, dummy.Length);
                    // WIN_SIZE extra rows give room for the last block, which may be written past
                    // the total length.
                    Single[,] pDstData = new Single[(int)(crProcDstSmpl + WIN_SIZE), 2];
                    Array.Clear(pDstData, 0, pDstData.Length);

                    // Trace with a 50000-sample source and a 20000-sample impulse, 70000 output
                    // samples in total: the first pass feeds 32768 and writes 32768, the second
                    // feeds 17232 and writes 32768, the third feeds the zero block and counts the
                    // final 4464.
                    while (crProcDstSmpl > 0) {
                        crRemSmpl = (stSmpl > WIN_SIZE ? WIN_SIZE : stSmpl);
                        crProcSrcRemSmpl = (crProcDstSmpl < WIN_SIZE ? crProcDstSmpl : WIN_SIZE);

                        // While source samples remain, the work buffer is fed from crProcSrcSmpl;
                        // after that only the zero block goes in.
                        if (crRemSmpl > 0) {
                            cv.crProc(info, (crRemSmpl > 0 ? crProcWrkData32 : dummy),
                                (crRemSmpl > 0 ? crProcSrcSmpl : 0),
                                pDstData, crProcWkSmpl);
                        } else {
                            cv.crProc(info, dummy, 0, pDstData, crProcWkSmpl);
                        }
                        // Scans just the span counted in this pass on both channels to update the
                        // peak.
                        for (int ch = 0; ch < 2; ch++) {
                            for (int ix = 0; ix < crProcSrcRemSmpl; ix++) {
                                pDstData[crProcWkSmpl + ix, ch] *= NORMALIZE_VAL;

                                normVal = (Math.Abs(pDstData[crProcWkSmpl + ix, ch]) > normVal ? Math.Abs(pDstData[crProcWkSmpl + ix, ch]) : normVal);
                            }
                        }
                        // The read position advances only while it is still inside the source.
                        crProcSrcSmpl += ((crProcSrcSmpl < m_prevAmw.NTotalSamples) ? crRemSmpl : 0);
                        crProcWkSmpl += crProcSrcRemSmpl;

                        // Both counters are clamped so they stop at zero instead of going
                        // negative.
                        stSmpl -= (stSmpl > crRemSmpl ? crRemSmpl : stSmpl);
                        crProcDstSmpl -= (crProcSrcRemSmpl < crProcDstSmpl ? crProcSrcRemSmpl : crProcDstSmpl);
                    }

                    cv.crTerm(ref info);

                    // With normalisation on, the result is scaled so its peak becomes 1, so a peak
                    // of 2.5 gives 0.4; silent output, with a peak of 0, keeps a factor of 1.
                    Single normCoef = (m_isNormalize && normVal > 0) ? (1.0f / normVal) : 1;
                    Single[,] pRetData32 = null;
                    // A mono source keeps only channel 0 of the two-channel result, so the output
                    // has the same channel count as the source.
                    if (this.m_prevAmw.Channels == 1) {
                        pRetData32 = new Single[this.m_prevAmw.NTotalSamples + this.m_irAmw.NTotalSamples, 1];
                        Array.Clear(pRetData32, 0, pRetData32.Length);
                        for (long ix = 0; ix < this.m_prevAmw.NTotalSamples + this.m_irAmw.NTotalSamples; ix++) {
                            pRetData32[ix, 0] = pDstData[ix, 0] * normCoef;
                        }
                    } else {
                        pRetData32 = new Single[this.m_prevAmw.NTotalSamples + this.m_irAmw.NTotalSamples, 2];
                        Array.Clear(pRetData32, 0, pRetData32.Length);
                        for (int ch = 0; ch < 2; ch++) {
                            for (long ix = 0; ix < this.m_prevAmw.NTotalSamples + this.m_irAmw.NTotalSamples; ix++) {
                                pRetData32[ix, ch] = pDstData[ix, ch] * normCoef;
                            }
                        }
                    }

                    Byte[] pRetDataBody = null;
                    // Packs the float result into the byte body that AttachTempBodyMemory expects.
                    PcmConverter(PcmCodec.IEEE_FLOAT, pRetData32, PcmCodec.IEEE_FLOAT, ref pRetDataBody);

                    {
                        // GetTempFileName creates an empty file with a unique name and returns its
                        // path; this file is exported and then played.
                        prevPath = Path.GetTempFileName();

                        // Copies the source's markers, loops, sampler and instrument data, so the
                        // loop points PreviewWav reads from LLoops match the source.
                        AudioMicrosoftWav outAmw = new AudioMicrosoftWav();
                        outAmw.LMarkers.Clear();
                        foreach (var marker in this.m_prevAmw.LMarkers) {
                            outAmw.LMarkers.Add(AudioMicrosoftWav.MarkerInfo.Duplicate(marker));
                        }
                        outAmw.LLoops.Clear();
                        foreach (var loops in this.m_prevAmw.LLoops) {
                            outAmw.LLoops.Add(AudioMicrosoftWav.LoopInfo.Duplicate(loops));
                        }
                        outAmw.Sampler.m_corporation = this.m_prevAmw.Sampler.m_corporation;
                        outAmw.Sampler.m_manufacture = this.m_prevAmw.Sampler.m_manufacture;
                        outAmw.Sampler.m_nsPerSample = this.m_prevAmw.Sampler.m_nsPerSample;
                        outAmw.Sampler.m_coarseTune = this.m_prevAmw.Sampler.m_coarseTune;
                        outAmw.Sampler.m_fineTune = this.m_prevAmw.Sampler.m_fineTune;
                        outAmw.Sampler.m_smpteFormat = this.m_prevAmw.Sampler.m_smpteFormat;
                        outAmw.Sampler.m_smpteOffset = this.m_prevAmw.Sampler.m_smpteOffset;
                        outAmw.Sampler.m_coarseTune = this.m_prevAmw.Sampler.m_coarseTune;
                        outAmw.Sampler.m_nSmplLoops = this.m_prevAmw.Sampler.m_nSmplLoops;
                        outAmw.Sampler.m_nSmplLoopsSize = this.m_prevAmw.Sampler.m_nSmplLoopsSize;

                        outAmw.Instrument.m_coarseTune = this.m_prevAmw.Instrument.m_coarseTune;
                        outAmw.Instrument.m_fineTune = this.m_prevAmw.Instrument.m_fineTune;
                        outAmw.Instrument.m_gain = this.m_prevAmw.Instrument.m_gain;
                        outAmw.Instrument.m_lowNote = this.m_prevAmw.Instrument.m_lowNote;
                        outAmw.Instrument.m_highNote = this.m_prevAmw.Instrument.m_highNote;
                        outAmw.Instrument.m_lowVelocity = this.m_prevAmw.Instrument.m_lowVelocity;
                        outAmw.Instrument.m_highVelocity = this.m_prevAmw.Instrument.m_highVelocity;

                        // The body is attached as 32-bit float with the source's rate and channel
                        // count, matching how pRetDataBody was built.
                        outAmw.AttachTempBodyMemory(this.m_prevAmw.SampleRates,
                            this.m_prevAmw.Channels,
                            AudioMicrosoftWav.Codec.IEEE_FLOAT,
                            32,
                            pRetDataBody);
                        outAmw.ExportFile(prevPath, AudioMicrosoftWav.ExportMode.WAVE_EXTENSIBLE, true, false);

                        // Source and impulse objects are released here; m_prevAmw is reassigned by
                        // PreviewWav for playback.
                        if (this.m_prevAmw != null) {
                            this.m_prevAmw.Dispose();
                            this.m_prevAmw = null;
                        }
                        if (this.m_irAmw != null) {
                            this.m_irAmw.Dispose();
                            this.m_irAmw = null;
                        }
                        if (outAmw != null) {
                            outAmw.Dispose();
                            outAmw = null;
                        }

                        // The temp file is copied over any existing output file, and playback
                        // still uses the temp path.
                        File.Copy(prevPath, m_outputFile, true);
                        // Rebuilds the convolution trace on this worker thread from the copy in
                        // the output folder.
                        this.m_imageViewInfo.CreateWaveImageInfo(m_outputFile, ImageViewInfo.WaveType.COMVOLUTION);
                    }
                }

                // Posts a repaint so the new traces show, and stops the marquee.
                try {
                    BeginInvoke(new MethodInvoker(delegate () {
                        pictureBoxImageView.Refresh();
                        progressBarProcess.Style = ProgressBarStyle.Blocks;
                        progressBarProcess.Value = progressBarProcess.Maximum;
                    }));
                } catch (Exception) {
                    break;
                }

                // On success the controls stay disabled, because PreviewEdProc re-enables them
                // when playback ends; if the file is missing the flow falls through to the abort
                // block.
                if (PreviewWav(prevPath)) {
                    return;
                }
            } while (false);

            // 中断
            try {
                // Abort path: reports the abort and re-enables the inputs on the UI thread; if the
                // form is already gone, the throw is swallowed.
                BeginInvoke(new MethodInvoker(delegate () {
                    toolStripStatusLabelMainForm.Text = "Status : Abort";
                    groupBoxIr.Enabled = true;
                    groupBoxSource.Enabled = true;
                    textBoxOutput.Enabled = true;
                    buttonOutput.Enabled = true;
                    numericUpDownVolume.Enabled = true;
                    progressBarProcess.Style = ProgressBarStyle.Blocks;
                }));
            } catch (Exception ex) { }
        }


        /// <summary>
        /// Start callback from the native player; it reaches the form through the static m_mf and
        /// posts the status update to the UI thread.
        /// </summary>
        private static void PreviewStProc() {
            if (m_mf.m_prevTempPath != "") {
                m_mf.BeginInvoke(new MethodInvoker(delegate () {
                    m_mf.toolStripStatusLabelMainForm.Text = "Status : Play " + m_mf.m_prevIrFile;
                }));
            }
        }
        /// <summary>
        /// End callback from the native player. It frees the unmanaged PlayInfo block and the
        /// sample buffer that PreviewWav allocated, disposes the played file, then posts the
        /// completion status and re-enables the inputs.
        /// </summary>
        private static void PreviewEdProc() {
            // Checks for IntPtr.Zero first, so the block is freed at most once per PreviewWav
            // call.
            if (m_mf.m_pUnmanagedPrevPlayInfo != IntPtr.Zero) {
                Marshal.FreeHGlobal(m_mf.m_pUnmanagedPrevPlayInfo);
                m_mf.m_pUnmanagedPrevPlayInfo = IntPtr.Zero;
            }

            PlayInfo playInfo = m_mf.m_prevPlayInfo;
            if (playInfo.m_pData != IntPtr.Zero) {
                Marshal.FreeHGlobal(playInfo.m_pData);
                playInfo.m_pData = IntPtr.Zero;
            }

            if (m_mf.m_prevAmw != null) {
                m_mf.m_prevAmw.Dispose();
                m_mf.m_prevAmw = null;
            }
            // EDプロシージャがWMThreadからのものではないのでBeginInvokeでやらないとまずい
            bool isAbort = false;
            try {
                m_mf.BeginInvoke(new MethodInvoker(delegate () {
                    m_mf.toolStripStatusLabelMainForm.Text = "Status : Preview Complite " + m_mf.m_prevIrFile;
                }));
            } catch (Exception e) {
                // A failed BeginInvoke, such as when the form's handle is gone, switches to the
                // abort branch below, whose own failure is swallowed.
                isAbort = true;
            }


            if (!isAbort) {
                // プレビューが完了したので次の再生状態を作る
                try {
                    m_mf.BeginInvoke(new MethodInvoker(delegate () {
                        // 再生可能にする
                        m_mf.groupBoxIr.Enabled = true;
                        m_mf.groupBoxSource.Enabled = true;
                        m_mf.textBoxOutput.Enabled = true;
                        m_mf.buttonOutput.Enabled = true;
                        m_mf.numericUpDownVolume.Enabled = true;
                    }));
                } catch (Exception e) {
                }
                return;
            }

            // プレビューが完了したので次の再生状態を作る
            try {
                m_mf.BeginInvoke(new MethodInvoker(delegate () {
                    m_mf.toolStripStatusLabelMainForm.Text = "Status : Abort";
                    // 再生可能にする
                    m_mf.groupBoxIr.Enabled = true;
                    m_mf.groupBoxSource.Enabled = true;
                    m_mf.textBoxOutput.Enabled = true;
                    m_mf.buttonOutput.Enabled = true;
                    m_mf.numericUpDownVolume.Enabled = true;
                }));
            } catch (Exception e) { }
        }
        /// <summary>
        /// Opens the file, picks m_type from its codec and bit depth, copies its body into
        /// unmanaged memory, fills the loop range, marshals the struct and starts playback. It
        /// returns false without side effects when the file does not exist.
        /// </summary>
        private static bool PreviewWav(string path) {
            bool retc = false;
            if (File.Exists(path)) {
                m_mf.m_prevAmw = new AudioMicrosoftWav(path);
                PlayInfo playData = m_mf.m_prevPlayInfo;

                // プレビュー情報を初期化する
                playData.m_sampleRate = (int)m_mf.m_prevAmw.SampleRates;
                // 8, 16, 24 (32 * 3 / 4) and 32 bits map to the integer codes, and 32 or 64 bits
                // of float map to the float codes; any other combination keeps the m_type copied
                // from m_prevPlayInfo.
                if (m_mf.m_prevAmw.WavCodec == AudioMicrosoftWav.Codec.PCM) {
                    if (m_mf.m_prevAmw.Bits == sizeof(byte) * 8) {
                        playData.m_type = PCM_DATA_INT_8;
                    } else if (m_mf.m_prevAmw.Bits == sizeof(Int16) * 8) {
                        playData.m_type = PCM_DATA_INT_16;
                    } else if (m_mf.m_prevAmw.Bits == sizeof(Int32) * 8 * 3 / 4) {
                        playData.m_type = PCM_DATA_INT_24;
                    } else if (m_mf.m_prevAmw.Bits == sizeof(Int32) * 8) {
                        playData.m_type = PCM_DATA_INT_32;
                    }
                } else if (m_mf.m_prevAmw.WavCodec == AudioMicrosoftWav.Codec.IEEE_FLOAT) {
                    if (m_mf.m_prevAmw.Bits == sizeof(Single) * 8) {
                        playData.m_type = PCM_DATA_IEEE_32;
                    } else if (m_mf.m_prevAmw.Bits == sizeof(double) * 8) {
                        playData.m_type = PCM_DATA_IEEE_64;
                    }
                }
                // 再生したいデータをBodyTempメモリに展開する
                m_mf.m_prevAmw.CreateTempBodyMemory(m_mf.m_prevAmw.WavCodec,
                                            m_mf.m_prevAmw.Bits);

                // The body was expanded in the file's own codec and bit depth, so these bytes
                // match m_type; AllocHGlobal memory is not moved by the garbage collector, and
                // PreviewEdProc frees it.
                playData.m_pData = Marshal.AllocHGlobal(m_mf.m_prevAmw.TempWaveBodyData.Length);

                Marshal.Copy(m_mf.m_prevAmw.TempWaveBodyData, 0, playData.m_pData, m_mf.m_prevAmw.TempWaveBodyData.Length);
                playData.m_nSmpls = (int)m_mf.m_prevAmw.NTotalSamples;
                playData.m_nCh = (int)m_mf.m_prevAmw.Channels;

                // ループ位置情報を取得する
                if (m_mf.m_prevAmw.LLoops != null && m_mf.m_prevAmw.LLoops.Count >= 1) {
                    playData.m_stLoopSmpl = m_mf.m_prevAmw.LLoops[0].m_start;
                    playData.m_edLoopSmpl = m_mf.m_prevAmw.LLoops[0].m_end;
                } else {
                    playData.m_stLoopSmpl = -1;
                    playData.m_edLoopSmpl = -1;
                }
                playData.m_nCurrentSmpls = 0;

                // 再生構造体を保持する
                m_mf.m_prevPlayInfo = playData;

                // Fresh memory, so StructureToPtr is told there is no old content to release.
                m_mf.m_pUnmanagedPrevPlayInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PlayInfo)));
                Marshal.StructureToPtr(m_mf.m_prevPlayInfo, m_mf.m_pUnmanagedPrevPlayInfo, false);

                m_mf.m_prevTempPath = path;

                // The sample rate argument is fixed at 48000, while the file's own rate travels in
                // PlayInfo.m_sampleRate.
                AudioIOPlay(48000, DEFAULT_WINDOW_SIZE * 2, m_mf.m_pUnmanagedPrevPlayInfo);

                retc = true;
            }
            return (retc);
        }

        /// <summary>
        /// Rebuilds the left-half source image and repaints at once, all under the image lock; it
        /// returns when the selection is empty, as happens while the list is being cleared.
        /// </summary>
        private void listViewSource_SelectedIndexChanged(object sender, EventArgs e) {
            ListView lv = (ListView)sender;
            lock (m_imageViewLock) {
                if (lv.SelectedItems.Count <= 0) {
                    return;
                }
                string path = lv.SelectedItems[0].Name;
                m_imageViewInfo.CreateWaveImageInfo(path, ImageViewInfo.WaveType.ORIGIN);
                pictureBoxImageView.Refresh();
            }
        }

        /// <summary>
        /// Same as the source handler, but it fills the impulse slot drawn in the right half.
        /// </summary>
        private void listViewIr_SelectedIndexChanged(object sender, EventArgs e) {
            ListView lv = (ListView)sender;
            lock (m_imageViewLock) {
                if (lv.SelectedItems.Count <= 0) {
                    return;
                }
                string path = lv.SelectedItems[0].Name;
                m_imageViewInfo.CreateWaveImageInfo(path, ImageViewInfo.WaveType.IMPULSE);
                pictureBoxImageView.Refresh();
            }
        }

        /// <summary>
        /// Clears to black, draws the captions, then draws each trace as vertical min-to-max
        /// segments: source first, then convolution, then impulse on top, followed by a centre
        /// baseline for each. Everything runs under the image lock.
        /// </summary>
        private void pictureBoxImageView_Paint(object sender, PaintEventArgs e) {
            Graphics g = e.Graphics;
            lock (m_imageViewLock) {
                g.Clear(Color.Black);               // 背景クリア
                if (m_imageViewInfo == null) {          // イメージなければ終わり
                    return;
                }

                string imgPath = "(No Select)";
                try {
                    // SelectedItems[0] throws when nothing is selected; the catch leaves "(No
                    // Select)", which also suppresses that trace.
                    imgPath = listViewSource.SelectedItems[0].Text != "" ? listViewSource.SelectedItems[0].Text : imgPath;
                } catch (Exception ex) { }

                string prevImgPath = "(No Select)";
                try {
                    prevImgPath = listViewIr.SelectedItems[0].Text != "" ? listViewIr.SelectedItems[0].Text : prevImgPath;
                } catch (Exception ex) { }

                string prevDstPath = "(No Select)";
                try {
                    prevDstPath = m_outputFile != "" ? Path.GetFileName(m_outputFile) : prevDstPath;
                } catch (Exception ex) { }


                // The source caption sits at the left edge, and the impulse and convolution
                // caption starts 5 pixels past half the width.
                g.DrawString("Source : " + imgPath, m_rubiFont, new SolidBrush(Color.LightCyan),
                    10, 4);
                g.DrawString("Impulse : " + prevImgPath + " | Convolution : " + prevDstPath,
                    m_rubiFont, new SolidBrush(Color.LightCyan),
                    m_imageViewInfo.m_drawRect.Width / 2 + 5, 4);

                // ソースイメージ情報を描く
                if (imgPath != "(No Select)") {
                    // Each step consumes two points, ix and ix + 1, for one column's segment;
                    // columns that were never filled stay as (0,0) pairs.
                    for (int ch = 0; ch < m_imageViewInfo.NSrcCh; ch++) {
                        PointF[] pa = m_imageViewInfo.SrcWavImages[ch];
                        for (int ix = 0; ix < pa.Length;) {
                            g.DrawLine(m_aWavPen[0][ch], pa[ix++], pa[ix++]);
                        }
                    }
                }

                // 畳込みプレビューイメージ情報を描く
                if (prevDstPath != "(No Select)") {
                    for (int ch = 0; ch < m_imageViewInfo.NPrevCh; ch++) {
                        PointF[] pa = m_imageViewInfo.PrevWavImages[ch];
                        for (int ix = 0; ix < pa.Length;) {
                            g.DrawLine(m_aWavPen[2][ch], pa[ix++], pa[ix++]);
                        }
                    }
                }

                // プレビューイメージ情報を描く
                if (prevImgPath != "(No Select)") {
                    for (int ch = 0; ch < m_imageViewInfo.NCh; ch++) {
                        PointF[] pa = m_imageViewInfo.WavImages[ch];
                        for (int ix = 0; ix < pa.Length;) {
                            g.DrawLine(m_aWavPen[1][ch], pa[ix++], pa[ix++]);
                        }
                    }
                }

                // 高さの基準線矩形を描く
                if (imgPath != "(No Select)") {
                    if (m_imageViewInfo.NSrcCh == 1) {
                        g.DrawLine(m_aWavPen[0][0], ImageViewInfo.ORIGIN_LEFT_SPACE, m_imageViewInfo.m_aHCenterWav[0][0],
                            ImageViewInfo.ORIGIN_LEFT_SPACE + m_imageViewInfo.WAVE_WIDTH, m_imageViewInfo.m_aHCenterWav[0][0]);
                    } else if (m_imageViewInfo.NSrcCh == 2) {
                        g.DrawLine(m_aWavPen[0][0], ImageViewInfo.ORIGIN_LEFT_SPACE, m_imageViewInfo.m_aHCenterWav[1][0],
                            ImageViewInfo.ORIGIN_LEFT_SPACE + m_imageViewInfo.WAVE_WIDTH, m_imageViewInfo.m_aHCenterWav[1][0]);
                        g.DrawLine(m_aWavPen[0][1], ImageViewInfo.ORIGIN_LEFT_SPACE, m_imageViewInfo.m_aHCenterWav[1][1],
                            ImageViewInfo.ORIGIN_LEFT_SPACE + m_imageViewInfo.WAVE_WIDTH, m_imageViewInfo.m_aHCenterWav[1][1]);
                    }
                }

                // 高さの基準線矩形を描く
                if (prevDstPath != "(No Select)") {
                    if (m_imageViewInfo.NPrevCh == 1) {
                        g.DrawLine(m_aWavPen[2][0], m_imageViewInfo.m_drawRect.Width / 2 + ImageViewInfo.PREV_LEFT_SPACE,
                            m_imageViewInfo.m_aHCenterWav[0][0],
                            m_imageViewInfo.m_drawRect.Width / 2 + ImageViewInfo.PREV_LEFT_SPACE + m_imageViewInfo.WAVE_WIDTH,
                            m_imageViewInfo.m_aHCenterWav[0][0]);
                    } else if (m_imageViewInfo.NPrevCh == 2) {
                        g.DrawLine(m_aWavPen[2][0], m_imageViewInfo.m_drawRect.Width / 2 + ImageViewInfo.PREV_LEFT_SPACE,
                            m_imageViewInfo.m_aHCenterWav[1][0],
                            m_imageViewInfo.m_drawRect.Width / 2 + ImageViewInfo.PREV_LEFT_SPACE + m_imageViewInfo.WAVE_WIDTH,
                            m_imageViewInfo.m_aHCenterWav[1][0]);
                        g.DrawLine(m_aWavPen[2][1], m_imageViewInfo.m_drawRect.Width / 2 + ImageViewInfo.PREV_LEFT_SPACE,
                            m_imageViewInfo.m_aHCenterWav[1][1],
                            m_imageViewInfo.m_drawRect.Width / 2 + ImageViewInfo.PREV_LEFT_SPACE + m_imageViewInfo.WAVE_WIDTH,
                            m_imageViewInfo.m_aHCenterWav[1][1]);
                    }
                }

                // 高さの基準線矩形を描く
                if (prevImgPath != "(No Select)") {
                    if (m_imageViewInfo.NCh == 1) {
                        g.DrawLine(m_aWavPen[1][0], m_imageViewInfo.m_drawRect.Width / 2 + ImageViewInfo.PREV_LEFT_SPACE,
                            m_imageViewInfo.m_aHCenterWav[0][0],
                            m_imageViewInfo.m_drawRect.Width / 2 + ImageViewInfo.PREV_LEFT_SPACE + m_imageViewInfo.WAVE_WIDTH,
                            m_imageViewInfo.m_aHCenterWav[0][0]);
                    } else if (m_imageViewInfo.NCh == 2) {
                        g.DrawLine(m_aWavPen[1][0], m_imageViewInfo.m_drawRect.Width / 2 + ImageViewInfo.PREV_LEFT_SPACE,
                            m_imageViewInfo.m_aHCenterWav[1][0],
                            m_imageViewInfo.m_drawRect.Width / 2 + ImageViewInfo.PREV_LEFT_SPACE + m_imageViewInfo.WAVE_WIDTH,
                            m_imageViewInfo.m_aHCenterWav[1][0]);
                        g.DrawLine(m_aWavPen[1][1], m_imageViewInfo.m_drawRect.Width / 2 + ImageViewInfo.PREV_LEFT_SPACE,
                            m_imageViewInfo.m_aHCenterWav[1][1],
                            m_imageViewInfo.m_drawRect.Width / 2 + ImageViewInfo.PREV_LEFT_SPACE + m_imageViewInfo.WAVE_WIDTH,
                            m_imageViewInfo.m_aHCenterWav[1][1]);
                    }
                }
            }
        }

        /// <summary>
        /// The control's percentage becomes a gain factor: 100 gives 1.0 and 50 gives 0.5.
        /// </summary>
        private void numericUpDownVolume_ValueChanged(object sender, EventArgs e) {
            AudioIOSetVolume((float)numericUpDownVolume.Value / 100);
        }

        /// <summary>
        /// AudioIO.dll is loaded on the first call through these declarations; if it cannot be
        /// found, that call throws DllNotFoundException.
        /// </summary>
        [DllImport("AudioIO.dll")]
        private static extern void AudioIOSetStartEndCallback(ProcStartEndCR procStart, ProcStartEndCR procEnd);
        [DllImport("AudioIO.dll")]
        private static extern void AudioIOInit(IntPtr hWnd);
        [DllImport("AudioIO.dll")]
        private static extern void AudioIOTerm();
        [DllImport("AudioIO.dll")]
        private static extern void AudioIOSetVolume(float lv);
        [DllImport("AudioIO.dll")]
        private static extern float AudioIOGetVolume();
        /// <summary>
        /// The bool return is marshaled as a 4-byte Win32 BOOL by default.
        /// </summary>
        [DllImport("AudioIO.dll")]
        private static extern bool AudioIOPlay(int sampleRate, int nSmpls, IntPtr pPlayInfo);
        [DllImport("AudioIO.dll")]
        private static extern void AudioIOStop();
        [DllImport("AudioIO.dll")]
        private static extern bool AudioIOGetPlayStop();
    }
}
