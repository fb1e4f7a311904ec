/*
 * Drives MainForm through its controls the way a user would: typing folder paths, ticking options
 * and clicking buttons. Typing a folder fills its list view. Settings persist between form
 * instances through config.txt in the startup folder. Preview and post-preview finish
 * asynchronously, so the tests wait with Pump for a status text or for the group boxes to be
 * enabled again before checking anything. The post-preview test then reads the written output file
 * and the form's private image state to check the convolution.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using KLabAudio;
using Xunit;
using static ConvolutionPlayer.Tests.TestUtil;

namespace ConvolutionPlayer.Tests {
    public class MainFormTests {
        /// <summary>
        /// This is the settings file the form reads at load and writes at close. The settings test
        /// deletes it before and after, so it starts from defaults and leaves none behind.
        /// </summary>
        private static readonly string s_pathCfg = Path.Combine(Application.StartupPath, "config.txt");

        [Fact]
        public void Listing_ListsWavFilesAndSelectsFirst_EmptyFolderListsNothing() {
            string dir = NewDir();
            WriteWav(Path.Combine(dir, "a.wav"), 1, 1, 16, Pcm16(1000, -1000));
            WriteWav(Path.Combine(dir, "b.wav"), 1, 1, 16, Pcm16(2000, -2000));
            // A non-WAV file in the same folder must not appear in the list.
            File.WriteAllText(Path.Combine(dir, "c.txt"), "not a wave");
            using (MainForm form = Open()) {
                foreach (var name in new[] { "Source", "Ir" }) {
                    ListView lv = Find<ListView>(form, "listView" + name);
                    // Setting the path text alone fills the list, with no button click.
                    Find<TextBox>(form, "textBox" + name).Text = dir;
                    // The names are sorted before comparing, so listing order does not matter.
                    Assert.Equal(new[] { "a.wav", "b.wav" }, lv.Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(s => s));
                    Assert.Equal(lv.Items[0].Name, lv.SelectedItems[0].Name);

                    // Pointing the box at an empty folder must clear the earlier items.
                    Find<TextBox>(form, "textBox" + name).Text = NewDir();
                    Assert.Empty(lv.Items);
                }
                form.Close();
            }
        }

        [Fact]
        public void Settings_WrittenAtCloseAreReadAtLoad_MissingFolderKeepsDefault() {
            string src = NewDir(), ir = NewDir(), output = NewDir();
            // With no settings file, the form starts from defaults, so each value set below can
            // only be read back if the close saved it.
            File.Delete(s_pathCfg);
            using (MainForm form = Open()) {
                Find<TextBox>(form, "textBoxSource").Text = src;
                Find<TextBox>(form, "textBoxIr").Text = ir;
                Find<TextBox>(form, "textBoxOutput").Text = output;
                Find<CheckBox>(form, "checkBoxNormalize").Checked = false;
                Find<NumericUpDown>(form, "numericUpDownVolume").Value = 40;
                form.Close();
            }
            using (MainForm form = Open()) {
                Assert.Equal(src, Find<TextBox>(form, "textBoxSource").Text);
                Assert.Equal(ir, Find<TextBox>(form, "textBoxIr").Text);
                Assert.Equal(output, Find<TextBox>(form, "textBoxOutput").Text);
                Assert.False(Find<CheckBox>(form, "checkBoxNormalize").Checked);
                Assert.Equal(40, Find<NumericUpDown>(form, "numericUpDownVolume").Value);
                form.Close();
            }
            // A source folder that does not exist falls back to the "source" folder under the
            // startup path. The impulse folder does exist, so it is kept.
            File.WriteAllText(s_pathCfg, "source=" + Path.Combine(src, "missing") + "\nimpulse=" + ir + "\n");
            using (MainForm form = Open()) {
                Assert.Equal(Path.Combine(Application.StartupPath, "source"), Find<TextBox>(form, "textBoxSource").Text);
                Assert.Equal(ir, Find<TextBox>(form, "textBoxIr").Text);
                form.Close();
            }
            File.Delete(s_pathCfg);
        }

        [Fact]
        public void NothingSelected_PreviewAndPostPreviewStartNothing() {
            using (MainForm form = Open()) {
                // Empty folders leave both lists with nothing selected.
                Find<TextBox>(form, "textBoxSource").Text = NewDir();
                Find<TextBox>(form, "textBoxIr").Text = NewDir();
                Find<Button>(form, "buttonSourcePreview").PerformClick();
                Find<Button>(form, "buttonIrPostPreview").PerformClick();
                // With nothing to play, neither click may disable the groups or change the status.
                Assert.True(Find<GroupBox>(form, "groupBoxSource").Enabled);
                Assert.True(Find<GroupBox>(form, "groupBoxIr").Enabled);
                Assert.Equal("Status : Active", Status(form));
                form.Close();
            }
        }

        [Fact]
        public void Preview_PlaysSourceAndEnablesControlsAfter() {
            string dir = NewDir();
            // 800 stereo frames of silence at WriteWav's 8000 Hz last a tenth of a second, so
            // playback ends on its own quickly.
            WriteWav(Path.Combine(dir, "short.wav"), 1, 2, 16, Pcm16(new short[2 * 800]));
            using (MainForm form = Open()) {
                Find<TextBox>(form, "textBoxSource").Text = dir;
                Find<Button>(form, "buttonSourcePreview").PerformClick();
                // The click disables the group before any message pumping.
                Assert.False(Find<GroupBox>(form, "groupBoxSource").Enabled);
                Assert.True(Pump(() => Status(form).StartsWith("Status : Preview Complite")), Status(form));
                Assert.True(Pump(() => Find<GroupBox>(form, "groupBoxSource").Enabled && Find<GroupBox>(form, "groupBoxIr").Enabled
                    && Find<TextBox>(form, "textBoxOutput").Enabled));
                form.Close();
            }
        }

        [Fact]
        public void StopPreview_EndsAMinuteLongPlaybackAtOnce() {
            string dir = NewDir();
            // 8000 × 60 mono frames at 8000 Hz last one minute, far past the 10-second limit
            // below, so only the stop button can end playback in time.
            WriteWav(Path.Combine(dir, "minute.wav"), 1, 1, 16, Pcm16(new short[8000 * 60]));
            using (MainForm form = Open()) {
                Find<TextBox>(form, "textBoxSource").Text = dir;
                Find<Button>(form, "buttonSourcePreview").PerformClick();
                // Waits until playback has started before pressing stop.
                Assert.True(Pump(() => Status(form).StartsWith("Status : Play")));
                Stopwatch sw = Stopwatch.StartNew();
                Find<Button>(form, "buttonStopPreview").PerformClick();
                Assert.True(Pump(() => Find<GroupBox>(form, "groupBoxSource").Enabled));
                Assert.True(sw.ElapsedMilliseconds < 10000);
                form.Close();
            }
        }

        [Fact]
        public void PostPreview_WritesSourceConvolvedWithImpulseToOutput() {
            string src = NewDir(), ir = NewDir(), output = NewDir();
            // 50 stereo frames: a sine on the left and a repeating seven-step ramp on the right,
            // all within ±0.5.
            float[,] aData = new float[50, 2];
            for (int ix = 0; ix < 50; ix++) {
                aData[ix, 0] = (float)Math.Sin(ix * 0.3) * 0.5f;
                aData[ix, 1] = (ix % 7) * 0.1f - 0.3f;
            }
            byte[] body = null;
            Basic.PcmConverter(Basic.PcmCodec.IEEE_FLOAT, aData, Basic.PcmCodec.IEEE_FLOAT, ref body);
            AudioMicrosoftWav srcAmw = new AudioMicrosoftWav();
            srcAmw.AttachTempBodyMemory(8000, 2, AudioMicrosoftWav.Codec.IEEE_FLOAT, 32, body);
            // The loop is exported with the source, so the output can be checked for it.
            srcAmw.LLoops.Add(new AudioMicrosoftWav.LoopInfo { m_start = 5, m_end = 40 });
            srcAmw.ExportFile(Path.Combine(src, "tone.wav"), AudioMicrosoftWav.ExportMode.WAVE_EXTENSIBLE, true, false);
            // Format tag 3 with 32 bits is IEEE float. The impulse is mono with four taps: 0.5 at
            // delay 0 and 0.25 at delay 3.
            WriteWav(Path.Combine(ir, "taps.wav"), 3, 1, 32, new[] { 0.5f, 0, 0, 0.25f }.SelectMany(BitConverter.GetBytes).ToArray());

            using (MainForm form = Open()) {
                Find<TextBox>(form, "textBoxSource").Text = src;
                Find<TextBox>(form, "textBoxIr").Text = ir;
                Find<TextBox>(form, "textBoxOutput").Text = output;
                // Runs twice on the same output path, first without and then with normalizing. The
                // second run overwrites the first file.
                foreach (bool isNormalize in new[] { false, true }) {
                    Find<CheckBox>(form, "checkBoxNormalize").Checked = isNormalize;
                    Find<Button>(form, "buttonIrPostPreview").PerformClick();
                    Assert.True(Pump(() => Status(form).StartsWith("Status : Preview Complite")
                        && Find<GroupBox>(form, "groupBoxSource").Enabled), Status(form));

                    // The output keeps the source's file name inside the output folder.
                    AudioMicrosoftWav amw = new AudioMicrosoftWav(Path.Combine(output, "tone.wav"));
                    Assert.Equal(AudioMicrosoftWav.Codec.IEEE_FLOAT, amw.WavCodec);
                    Assert.Equal(40, amw.LLoops[0].m_end);
                    amw.CreateTempBodyMemory(AudioMicrosoftWav.Codec.IEEE_FLOAT, 32);
                    float[,] aOut = null;
                    Basic.PcmConverter(Basic.PcmCodec.IEEE_FLOAT, amw.TempWaveBodyData, amw.NTotalSamples, 2, Basic.PcmCodec.IEEE_FLOAT, ref aOut);
                    // 50 source frames plus 4 impulse taps give 54 frames.
                    Assert.Equal(54, amw.NTotalSamples);
                    float peak = 0;
                    for (int ix = 0; ix < 54; ix++) {
                        for (int ch = 0; ch < 2; ch++) {
                            // Expected y[n] = 0.5·x[n] + 0.25·x[n-3]. For example, frame 52 gets
                            // only 0.25·x[49], and frame 53 is 0.
                            float expect = (ix < 50 ? aData[ix, ch] * 0.5f : 0) + (ix >= 3 && ix < 53 ? aData[ix - 3, ch] * 0.25f : 0);
                            peak = Math.Max(peak, Math.Abs(aOut[ix, ch]));
                            if (!isNormalize) {
                                Assert.InRange(aOut[ix, ch], expect - 1e-4f, expect + 1e-4f);
                            }
                        }
                    }
                    // Normalized output is checked only for a peak of 1, since the scale factor is
                    // not computed here.
                    if (isNormalize) {
                        Assert.InRange(peak, 1 - 1e-4f, 1 + 1e-4f);
                    }

                    // 畳込み結果は畳込みのイメージに描き、インパルスのイメージは残す
                    var info = (MainForm.ImageViewInfo)typeof(MainForm).GetField("m_imageViewInfo", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    // The private field is read by reflection. 2 is the stereo result's channel
                    // count and 1 the mono impulse's.
                    Assert.Equal(2, info.NPrevCh);
                    Assert.Equal(1, info.NCh);
                }
                form.Close();
            }
        }
    }
}
