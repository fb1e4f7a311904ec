/*
 * Helpers for the tests: unique temporary folders, minimal WAV files, control lookup on a form,
 * and a wait loop that keeps the WinForms message queue running. The attribute below turns off
 * parallel test runs, so tests sharing config.txt run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConvolutionPlayer.Tests {
    static class TestUtil {
        public static string NewDir() {
            // The GUID in "N" format is 32 hex digits with no hyphens, so each call gives a new,
            // empty folder.
            string path = Path.Combine(Path.GetTempPath(), "cvp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return (path);
        }

        // 素のfmtチャンクのWAVEファイルを書く
        public static string WriteWav(string path, int tag, int nCh, int bits, byte[] body) {
            using (BinaryWriter bw = new BinaryWriter(File.Create(path))) {
                bw.Write("RIFF".ToCharArray());
                // The RIFF size counts everything after this field: 4 bytes of WAVE, 24 of fmt
                // chunk and 8 of data header make 36, plus the body.
                bw.Write(36 + body.Length);
                bw.Write("WAVEfmt ".ToCharArray());
                bw.Write(16);
                bw.Write((short)tag);
                bw.Write((short)nCh);
                bw.Write(8000);
                // Byte rate at the fixed 8000 Hz. For 2 channels of 16 bits that is 32000, with a
                // block align of 4.
                bw.Write(8000 * nCh * bits / 8);
                bw.Write((short)(nCh * bits / 8));
                bw.Write((short)bits);
                bw.Write("data".ToCharArray());
                bw.Write(body.Length);
                bw.Write(body);
            }
            return (path);
        }

        public static byte[] Pcm16(params short[] aData) {
            byte[] body = new byte[aData.Length * 2];
            Buffer.BlockCopy(aData, 0, body, 0, body.Length);
            return (body);
        }

        public static T Find<T>(Form form, string name) where T : Control {
            // Searches nested controls and takes the first match. A name that is not found throws.
            return ((T)form.Controls.Find(name, true)[0]);
        }

        // メッセージを回しながら条件を待つ
        public static bool Pump(Func<bool> cond, int timeoutMs = 20000) {
            Stopwatch sw = Stopwatch.StartNew();
            while (!cond()) {
                if (sw.ElapsedMilliseconds > timeoutMs) {
                    return (false);
                }
                // Lets the form's event handlers run between checks.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return (true);
        }

        public static MainForm Open() {
            MainForm form = new MainForm();
            form.Show();
            Application.DoEvents();
            return (form);
        }

        public static string Status(MainForm form) {
            return (Find<StatusStrip>(form, "statusStripMainForm").Items[0].Text);
        }
    }
}
