/*
 * Wraps FolderBrowserDialog: it opens at Path and writes the chosen folder back into Path only on
 * OK, so a cancel leaves Path unchanged.
 */
using System.Windows.Forms;

namespace KLabUIProps {
    /// <summary>
    /// フォルダ選択ダイアログ(Pathで開き、OKでPathに選択フォルダを返す)
    /// </summary>
    public class FolderSelectDialogEx {
        public string Path = "";

        public DialogResult ShowDialog() {
            DialogResult retc;
            using (FolderBrowserDialog fbd = new FolderBrowserDialog()) {
                fbd.SelectedPath = Path;
                retc = fbd.ShowDialog();
                if (retc == DialogResult.OK) {
                    Path = fbd.SelectedPath;
                }
            }
            return (retc);
        }
    }
}
