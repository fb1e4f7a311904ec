namespace ConvolutionPlayer {
    partial class MainForm {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.groupBoxSource = new System.Windows.Forms.GroupBox();
            this.buttonSourcePreview = new System.Windows.Forms.Button();
            this.textBoxSource = new System.Windows.Forms.TextBox();
            this.listViewSource = new System.Windows.Forms.ListView();
            this.buttonSource = new System.Windows.Forms.Button();
            this.labelSource = new System.Windows.Forms.Label();
            this.buttonStopPreview = new System.Windows.Forms.Button();
            this.groupBoxIr = new System.Windows.Forms.GroupBox();
            this.checkBoxNormalize = new System.Windows.Forms.CheckBox();
            this.textBoxIr = new System.Windows.Forms.TextBox();
            this.labelImageView = new System.Windows.Forms.Label();
            this.pictureBoxImageView = new System.Windows.Forms.PictureBox();
            this.buttonIrPostPreview = new System.Windows.Forms.Button();
            this.listViewIr = new System.Windows.Forms.ListView();
            this.labelIr = new System.Windows.Forms.Label();
            this.buttonIr = new System.Windows.Forms.Button();
            this.groupBoxOutput = new System.Windows.Forms.GroupBox();
            this.textBoxOutput = new System.Windows.Forms.TextBox();
            this.buttonOutput = new System.Windows.Forms.Button();
            this.labelOutput = new System.Windows.Forms.Label();
            this.statusStripMainForm = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabelMainForm = new System.Windows.Forms.ToolStripStatusLabel();
            this.progressBarProcess = new System.Windows.Forms.ProgressBar();
            this.numericUpDownVolume = new System.Windows.Forms.NumericUpDown();
            this.labelVolume = new System.Windows.Forms.Label();
            this.groupBoxSource.SuspendLayout();
            this.groupBoxIr.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxImageView)).BeginInit();
            this.groupBoxOutput.SuspendLayout();
            this.statusStripMainForm.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownVolume)).BeginInit();
            this.SuspendLayout();
            // 
            // groupBoxSource
            // 
            this.groupBoxSource.Controls.Add(this.buttonSourcePreview);
            this.groupBoxSource.Controls.Add(this.textBoxSource);
            this.groupBoxSource.Controls.Add(this.listViewSource);
            this.groupBoxSource.Controls.Add(this.buttonSource);
            this.groupBoxSource.Controls.Add(this.labelSource);
            this.groupBoxSource.Location = new System.Drawing.Point(12, 12);
            this.groupBoxSource.Name = "groupBoxSource";
            this.groupBoxSource.Size = new System.Drawing.Size(752, 162);
            this.groupBoxSource.TabIndex = 0;
            this.groupBoxSource.TabStop = false;
            this.groupBoxSource.Text = "Source";
            // 
            // buttonSourcePreview
            // 
            this.buttonSourcePreview.Location = new System.Drawing.Point(679, 55);
            this.buttonSourcePreview.Name = "buttonSourcePreview";
            this.buttonSourcePreview.Size = new System.Drawing.Size(67, 100);
            this.buttonSourcePreview.TabIndex = 4;
            this.buttonSourcePreview.Text = "Preview";
            this.buttonSourcePreview.UseVisualStyleBackColor = true;
            this.buttonSourcePreview.Click += new System.EventHandler(this.buttonSourcePreview_Click);
            // 
            // textBoxSource
            // 
            this.textBoxSource.Location = new System.Drawing.Point(8, 30);
            this.textBoxSource.Name = "textBoxSource";
            this.textBoxSource.ReadOnly = true;
            this.textBoxSource.Size = new System.Drawing.Size(709, 19);
            this.textBoxSource.TabIndex = 1;
            this.textBoxSource.TextChanged += new System.EventHandler(this.textBoxSource_TextChanged);
            // 
            // listViewSource
            // 
            this.listViewSource.HideSelection = false;
            this.listViewSource.Location = new System.Drawing.Point(8, 56);
            this.listViewSource.Name = "listViewSource";
            this.listViewSource.Size = new System.Drawing.Size(665, 100);
            this.listViewSource.TabIndex = 3;
            this.listViewSource.UseCompatibleStateImageBehavior = false;
            this.listViewSource.View = System.Windows.Forms.View.List;
            this.listViewSource.SelectedIndexChanged += new System.EventHandler(this.listViewSource_SelectedIndexChanged);
            // 
            // buttonSource
            // 
            this.buttonSource.Location = new System.Drawing.Point(723, 30);
            this.buttonSource.Name = "buttonSource";
            this.buttonSource.Size = new System.Drawing.Size(23, 23);
            this.buttonSource.TabIndex = 2;
            this.buttonSource.Text = "...";
            this.buttonSource.UseVisualStyleBackColor = true;
            this.buttonSource.Click += new System.EventHandler(this.buttonSource_Click);
            // 
            // labelSource
            // 
            this.labelSource.AutoSize = true;
            this.labelSource.Location = new System.Drawing.Point(6, 15);
            this.labelSource.Name = "labelSource";
            this.labelSource.Size = new System.Drawing.Size(76, 12);
            this.labelSource.TabIndex = 0;
            this.labelSource.Text = "Source Folder";
            // 
            // buttonStopPreview
            // 
            this.buttonStopPreview.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonStopPreview.Location = new System.Drawing.Point(770, 68);
            this.buttonStopPreview.Name = "buttonStopPreview";
            this.buttonStopPreview.Size = new System.Drawing.Size(67, 100);
            this.buttonStopPreview.TabIndex = 3;
            this.buttonStopPreview.Text = "Stop Preview";
            this.buttonStopPreview.UseVisualStyleBackColor = true;
            this.buttonStopPreview.Click += new System.EventHandler(this.buttonStopPreview_Click);
            // 
            // groupBoxIr
            // 
            this.groupBoxIr.Controls.Add(this.checkBoxNormalize);
            this.groupBoxIr.Controls.Add(this.textBoxIr);
            this.groupBoxIr.Controls.Add(this.labelImageView);
            this.groupBoxIr.Controls.Add(this.pictureBoxImageView);
            this.groupBoxIr.Controls.Add(this.buttonIrPostPreview);
            this.groupBoxIr.Controls.Add(this.listViewIr);
            this.groupBoxIr.Controls.Add(this.labelIr);
            this.groupBoxIr.Controls.Add(this.buttonIr);
            this.groupBoxIr.Location = new System.Drawing.Point(12, 180);
            this.groupBoxIr.Name = "groupBoxIr";
            this.groupBoxIr.Size = new System.Drawing.Size(825, 364);
            this.groupBoxIr.TabIndex = 4;
            this.groupBoxIr.TabStop = false;
            this.groupBoxIr.Text = "Impulse Response";
            // 
            // checkBoxNormalize
            // 
            this.checkBoxNormalize.Appearance = System.Windows.Forms.Appearance.Button;
            this.checkBoxNormalize.Checked = true;
            this.checkBoxNormalize.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxNormalize.Location = new System.Drawing.Point(731, 136);
            this.checkBoxNormalize.Name = "checkBoxNormalize";
            this.checkBoxNormalize.Size = new System.Drawing.Size(88, 27);
            this.checkBoxNormalize.TabIndex = 5;
            this.checkBoxNormalize.Text = "Normalize";
            this.checkBoxNormalize.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.checkBoxNormalize.UseVisualStyleBackColor = true;
            // 
            // textBoxIr
            // 
            this.textBoxIr.Location = new System.Drawing.Point(8, 30);
            this.textBoxIr.Name = "textBoxIr";
            this.textBoxIr.ReadOnly = true;
            this.textBoxIr.Size = new System.Drawing.Size(784, 19);
            this.textBoxIr.TabIndex = 1;
            this.textBoxIr.TextChanged += new System.EventHandler(this.textBoxIr_TextChanged);
            // 
            // labelImageView
            // 
            this.labelImageView.AutoSize = true;
            this.labelImageView.Location = new System.Drawing.Point(6, 172);
            this.labelImageView.Name = "labelImageView";
            this.labelImageView.Size = new System.Drawing.Size(70, 12);
            this.labelImageView.TabIndex = 6;
            this.labelImageView.Text = "Image View :";
            // 
            // pictureBoxImageView
            // 
            this.pictureBoxImageView.BackColor = System.Drawing.Color.Black;
            this.pictureBoxImageView.Location = new System.Drawing.Point(6, 187);
            this.pictureBoxImageView.Name = "pictureBoxImageView";
            this.pictureBoxImageView.Size = new System.Drawing.Size(813, 163);
            this.pictureBoxImageView.TabIndex = 13;
            this.pictureBoxImageView.TabStop = false;
            this.pictureBoxImageView.Paint += new System.Windows.Forms.PaintEventHandler(this.pictureBoxImageView_Paint);
            // 
            // buttonIrPostPreview
            // 
            this.buttonIrPostPreview.Location = new System.Drawing.Point(731, 57);
            this.buttonIrPostPreview.Name = "buttonIrPostPreview";
            this.buttonIrPostPreview.Size = new System.Drawing.Size(88, 73);
            this.buttonIrPostPreview.TabIndex = 4;
            this.buttonIrPostPreview.Text = "Post Preview";
            this.buttonIrPostPreview.UseVisualStyleBackColor = true;
            this.buttonIrPostPreview.Click += new System.EventHandler(this.buttonIrPostPreview_Click);
            // 
            // listViewIr
            // 
            this.listViewIr.HideSelection = false;
            this.listViewIr.Location = new System.Drawing.Point(6, 56);
            this.listViewIr.MultiSelect = false;
            this.listViewIr.Name = "listViewIr";
            this.listViewIr.Size = new System.Drawing.Size(719, 107);
            this.listViewIr.TabIndex = 3;
            this.listViewIr.UseCompatibleStateImageBehavior = false;
            this.listViewIr.View = System.Windows.Forms.View.List;
            this.listViewIr.SelectedIndexChanged += new System.EventHandler(this.listViewIr_SelectedIndexChanged);
            // 
            // labelIr
            // 
            this.labelIr.AutoSize = true;
            this.labelIr.Location = new System.Drawing.Point(6, 15);
            this.labelIr.Name = "labelIr";
            this.labelIr.Size = new System.Drawing.Size(140, 12);
            this.labelIr.TabIndex = 0;
            this.labelIr.Text = "Impulse Response Folder :";
            // 
            // buttonIr
            // 
            this.buttonIr.Location = new System.Drawing.Point(796, 28);
            this.buttonIr.Name = "buttonIr";
            this.buttonIr.Size = new System.Drawing.Size(23, 23);
            this.buttonIr.TabIndex = 2;
            this.buttonIr.Text = "...";
            this.buttonIr.UseVisualStyleBackColor = true;
            this.buttonIr.Click += new System.EventHandler(this.buttonIr_Click);
            // 
            // groupBoxOutput
            // 
            this.groupBoxOutput.Controls.Add(this.textBoxOutput);
            this.groupBoxOutput.Controls.Add(this.buttonOutput);
            this.groupBoxOutput.Controls.Add(this.labelOutput);
            this.groupBoxOutput.Location = new System.Drawing.Point(12, 550);
            this.groupBoxOutput.Name = "groupBoxOutput";
            this.groupBoxOutput.Size = new System.Drawing.Size(825, 60);
            this.groupBoxOutput.TabIndex = 5;
            this.groupBoxOutput.TabStop = false;
            this.groupBoxOutput.Text = "Output";
            // 
            // textBoxOutput
            // 
            this.textBoxOutput.Location = new System.Drawing.Point(8, 30);
            this.textBoxOutput.Name = "textBoxOutput";
            this.textBoxOutput.ReadOnly = true;
            this.textBoxOutput.Size = new System.Drawing.Size(784, 19);
            this.textBoxOutput.TabIndex = 1;
            // 
            // buttonOutput
            // 
            this.buttonOutput.Location = new System.Drawing.Point(796, 28);
            this.buttonOutput.Name = "buttonOutput";
            this.buttonOutput.Size = new System.Drawing.Size(23, 23);
            this.buttonOutput.TabIndex = 2;
            this.buttonOutput.Text = "...";
            this.buttonOutput.UseVisualStyleBackColor = true;
            this.buttonOutput.Click += new System.EventHandler(this.buttonOutput_Click);
            // 
            // labelOutput
            // 
            this.labelOutput.AutoSize = true;
            this.labelOutput.Location = new System.Drawing.Point(6, 15);
            this.labelOutput.Name = "labelOutput";
            this.labelOutput.Size = new System.Drawing.Size(81, 12);
            this.labelOutput.TabIndex = 0;
            this.labelOutput.Text = "Output Folder :";
            // 
            // statusStripMainForm
            // 
            this.statusStripMainForm.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabelMainForm});
            this.statusStripMainForm.Location = new System.Drawing.Point(0, 656);
            this.statusStripMainForm.Name = "statusStripMainForm";
            this.statusStripMainForm.Size = new System.Drawing.Size(848, 22);
            this.statusStripMainForm.TabIndex = 6;
            this.statusStripMainForm.Text = "statusStrip1";
            // 
            // toolStripStatusLabelMainForm
            // 
            this.toolStripStatusLabelMainForm.Font = new System.Drawing.Font("Yu Gothic UI", 9F, System.Drawing.FontStyle.Bold);
            this.toolStripStatusLabelMainForm.Name = "toolStripStatusLabelMainForm";
            this.toolStripStatusLabelMainForm.Size = new System.Drawing.Size(82, 17);
            this.toolStripStatusLabelMainForm.Text = "Status : Active";
            // 
            // progressBarProcess
            // 
            this.progressBarProcess.Location = new System.Drawing.Point(12, 622);
            this.progressBarProcess.MarqueeAnimationSpeed = 10;
            this.progressBarProcess.Name = "progressBarProcess";
            this.progressBarProcess.Size = new System.Drawing.Size(825, 23);
            this.progressBarProcess.Step = 50;
            this.progressBarProcess.TabIndex = 4;
            // 
            // numericUpDownVolume
            // 
            this.numericUpDownVolume.Location = new System.Drawing.Point(770, 42);
            this.numericUpDownVolume.Name = "numericUpDownVolume";
            this.numericUpDownVolume.Size = new System.Drawing.Size(67, 19);
            this.numericUpDownVolume.TabIndex = 2;
            this.numericUpDownVolume.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numericUpDownVolume.Value = new decimal(new int[] {
            100,
            0,
            0,
            0});
            this.numericUpDownVolume.ValueChanged += new System.EventHandler(this.numericUpDownVolume_ValueChanged);
            // 
            // labelVolume
            // 
            this.labelVolume.AutoSize = true;
            this.labelVolume.Location = new System.Drawing.Point(768, 27);
            this.labelVolume.Name = "labelVolume";
            this.labelVolume.Size = new System.Drawing.Size(43, 12);
            this.labelVolume.TabIndex = 1;
            this.labelVolume.Text = "Volume";
            // 
            // MainForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(848, 678);
            this.Controls.Add(this.labelVolume);
            this.Controls.Add(this.numericUpDownVolume);
            this.Controls.Add(this.buttonStopPreview);
            this.Controls.Add(this.progressBarProcess);
            this.Controls.Add(this.statusStripMainForm);
            this.Controls.Add(this.groupBoxOutput);
            this.Controls.Add(this.groupBoxIr);
            this.Controls.Add(this.groupBoxSource);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Comvolutin Player";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.groupBoxSource.ResumeLayout(false);
            this.groupBoxSource.PerformLayout();
            this.groupBoxIr.ResumeLayout(false);
            this.groupBoxIr.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxImageView)).EndInit();
            this.groupBoxOutput.ResumeLayout(false);
            this.groupBoxOutput.PerformLayout();
            this.statusStripMainForm.ResumeLayout(false);
            this.statusStripMainForm.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownVolume)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.GroupBox groupBoxSource;
        private System.Windows.Forms.ListView listViewSource;
        private System.Windows.Forms.Button buttonSource;
        private System.Windows.Forms.Label labelSource;
        private System.Windows.Forms.GroupBox groupBoxIr;
        private System.Windows.Forms.Label labelImageView;
        private System.Windows.Forms.PictureBox pictureBoxImageView;
        private System.Windows.Forms.Button buttonIrPostPreview;
        private System.Windows.Forms.ListView listViewIr;
        private System.Windows.Forms.Label labelIr;
        private System.Windows.Forms.Button buttonIr;
        private System.Windows.Forms.GroupBox groupBoxOutput;
        private System.Windows.Forms.Button buttonOutput;
        private System.Windows.Forms.Label labelOutput;
        private System.Windows.Forms.TextBox textBoxSource;
        private System.Windows.Forms.TextBox textBoxIr;
        private System.Windows.Forms.TextBox textBoxOutput;
        private System.Windows.Forms.Button buttonStopPreview;
        private System.Windows.Forms.Button buttonSourcePreview;
        private System.Windows.Forms.StatusStrip statusStripMainForm;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabelMainForm;
        private System.Windows.Forms.ProgressBar progressBarProcess;
        private System.Windows.Forms.CheckBox checkBoxNormalize;
        private System.Windows.Forms.NumericUpDown numericUpDownVolume;
        private System.Windows.Forms.Label labelVolume;
    }
}
