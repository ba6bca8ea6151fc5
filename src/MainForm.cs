/*
 * Collects .txt files dropped onto a grid, including those inside dropped folders, and XORs each
 * one in place with a fixed 32-bit constant on a worker thread. Drops pass through AddFileToList,
 * which recurses into folders via AddAllFileToList and keeps one row per lowercased path. Start
 * asks the user to confirm, disables the buttons and starts ConvertedThread, which walks the grid
 * rows, rewrites each file and logs through ShowInfo. The grid and the two buttons are shared
 * state: the worker reads rows directly, and Start's Enabled flag also blocks closing the form
 * until the worker turns it back on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace 加密资源
{
    public class MainForm : Form
    {
        private DataGridView dataGridViewFileList;
        private TextBox textBoxLog;
        private Button buttonStart;
        private Button buttonClear;
        private DataGridViewTextBoxColumn ColumnFileName;

        public MainForm()
        {
            this.InitializeComponent();
            // The worker thread reads grid rows directly, and this line turns off the cross-thread
            // exception that would otherwise be thrown.
            Control.CheckForIllegalCrossThreadCalls = false;
        }

        private void buttonClear_Click(object sender, EventArgs e)
        {
            // This button is disabled during a run, so rows are not removed while the worker is
            // indexing them.
            this.dataGridViewFileList.Rows.Clear();
        }

        private void dataGridViewFileList_DragDrop(object sender, DragEventArgs e)
        {
            // Each dropped path may be a file or a folder, and AddFileToList decides which.
            foreach (string fileName in (string[]) e.Data.GetData(DataFormats.FileDrop))
                this.AddFileToList(fileName);
        }

        private void dataGridViewFileList_DragEnter(object sender, DragEventArgs e)
        {
            // Only file-system drops are accepted, and any other data shows the no-drop cursor.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.All;
            else
                e.Effect = DragDropEffects.None;
        }

        /// <summary>
        /// Adds this folder's files first, then recurses into each subfolder, so a dropped tree is
        /// flattened into the list.
        /// </summary>
        private void AddAllFileToList(string strFilePath)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(strFilePath);
            foreach (FileSystemInfo file in directoryInfo.GetFiles())
                this.AddFileToList(file.FullName);
            foreach (FileSystemInfo directory in directoryInfo.GetDirectories())
                this.AddAllFileToList(directory.FullName);
        }

        private void AddFileToList(string strFileName)
        {
            strFileName = strFileName.ToLower();
            if (Directory.Exists(strFileName))
            {
                this.AddAllFileToList(strFileName);
            }
            else
            {
                // Because of the lowercasing above, .TXT also matches, and any other extension is
                // ignored without a log line.
                if (strFileName.Substring(strFileName.Length - 4) != ".txt")
                    return;
                // A file listed twice would be XORed twice, and the two passes cancel out.
                foreach (DataGridViewRow row in this.dataGridViewFileList.Rows)
                    if ((string) row.Cells[0].Value == strFileName)
                        return;
                // Rows.Add returns the new row's index, and the path goes into cell 0, which both
                // the duplicate check and the worker read.
                int rowIndex = this.dataGridViewFileList.Rows.Add();
                if (rowIndex < 0)
                    return;
                this.dataGridViewFileList.Rows[rowIndex].Cells[0].Value = strFileName;
            }
        }

        public void ShowInfo(string Info)
        {
            Info = "[" + DateTime.Now.ToLongTimeString() + "] " + Info;
            // Off the UI thread, Invoke blocks the caller until the UI thread has appended the
            // line, so the log keeps the order of the calls.
            if (this.textBoxLog.InvokeRequired)
                this.Invoke(new MethodInvoker(() =>
                {
                    this.textBoxLog.AppendText(Info);
                    this.textBoxLog.AppendText(Environment.NewLine);
                    this.textBoxLog.ScrollToCaret();
                }));
            else
            {
                this.textBoxLog.AppendText(Info);
                this.textBoxLog.AppendText(Environment.NewLine);
                this.textBoxLog.ScrollToCaret();
            }
        }

        private void buttonStart_Click(object sender, EventArgs e)
        {
            if (this.dataGridViewFileList.Rows.Count <= 0)
            {
                this.ShowInfo("请先拖入DNT文件后，再进行加密！");
            }
            else
            {
                if (MessageBox.Show("确定对文件进行加密吗？", "提示", MessageBoxButtons.YesNo) != DialogResult.Yes)
                    return;
                // Start and Clear stay disabled until the worker finishes every file, so runs cannot
                // overlap and the list is not cleared under the worker.
                this.buttonStart.Enabled = false;
                this.buttonClear.Enabled = false;
                Thread thread = new Thread(new ThreadStart(this.ConvertedThread));
                thread.SetApartmentState(ApartmentState.STA);
                // As a background thread it would be ended with the process, possibly between
                // truncating and rewriting a file, so the form does not close while Start is disabled.
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private void ConvertedThread()
        {
            for (int index1 = 0; index1 < this.dataGridViewFileList.Rows.Count; ++index1)
            {
                // Rows.Count is reread on every pass from the worker thread, which relies on the
                // constructor's cross-thread setting and on Clear being disabled.
                string path = this.dataGridViewFileList.Rows[index1].Cells[0].Value.ToString();
                try
                {
                    FileStream fileStream1 = File.OpenRead(path);
                    byte[] buffer = new byte[fileStream1.Length];
                    fileStream1.Read(buffer, 0, buffer.Length);
                    fileStream1.Close();
                    this.ShowInfo("加密文件：" + path);
                    // XORs each 4-byte word in machine byte order, but the loop stops before the
                    // last 4 bytes. For 12 bytes, the words at 0 and 4 change and bytes 8 to 11
                    // stay. For 10 bytes, the words at 0 and 4 change and bytes 8 and 9 stay.
                    // Files of 4 bytes or fewer are left unchanged.
                    for (int index2 = 0; index2 < buffer.Length - 4; index2 += 4)
                        Array.Copy((Array) BitConverter.GetBytes(BitConverter.ToUInt32(buffer, index2) ^ 843285267U), 0, (Array) buffer, index2, 4);
                    // File.Create truncates the file, and the buffer, which has the same length as
                    // before, is written back.
                    FileStream fileStream2 = File.Create(path);
                    fileStream2.Write(buffer, 0, buffer.Length);
                    fileStream2.Close();
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // A missing, locked or read-only file is logged and skipped; the rest go on.
                    this.ShowInfo("加密失败：" + path + " " + ex.Message);
                }
            }
            this.ShowInfo("全部加密完成");
            // The buttons are re-enabled on the UI thread, and once Start is enabled again,
            // OnFormClosing lets the form close.
            this.Invoke(new MethodInvoker(() => this.buttonStart.Enabled = this.buttonClear.Enabled = true));
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Start is disabled only from a confirmed click until the worker finishes, so this
            // blocks closing during a run.
            if (!this.buttonStart.Enabled)
                e.Cancel = true;
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout. AllowDrop on the grid is what lets DragEnter and DragDrop fire, and
        /// turning off AllowUserToAddRows keeps the blank new-row out of Rows.Count, which both the
        /// Start check and the worker rely on.
        /// </summary>
        private void InitializeComponent()
        {
            this.dataGridViewFileList = new DataGridView();
            this.textBoxLog = new TextBox();
            this.buttonStart = new Button();
            this.buttonClear = new Button();
            this.ColumnFileName = new DataGridViewTextBoxColumn();
            ((ISupportInitialize) this.dataGridViewFileList).BeginInit();
            this.SuspendLayout();
            this.dataGridViewFileList.AllowDrop = true;
            this.dataGridViewFileList.AllowUserToAddRows = false;
            this.dataGridViewFileList.AllowUserToResizeColumns = false;
            this.dataGridViewFileList.AllowUserToResizeRows = false;
            this.dataGridViewFileList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.dataGridViewFileList.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewFileList.Columns.AddRange(this.ColumnFileName);
            this.dataGridViewFileList.Location = new Point(12, 12);
            this.dataGridViewFileList.Name = "dataGridViewFileList";
            this.dataGridViewFileList.ReadOnly = true;
            this.dataGridViewFileList.RowTemplate.Height = 23;
            this.dataGridViewFileList.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.dataGridViewFileList.Size = new Size(757, 344);
            this.dataGridViewFileList.TabIndex = 0;
            this.dataGridViewFileList.DragEnter += new DragEventHandler(this.dataGridViewFileList_DragEnter);
            this.dataGridViewFileList.DragDrop += new DragEventHandler(this.dataGridViewFileList_DragDrop);
            this.textBoxLog.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.textBoxLog.Location = new Point(12, 362);
            this.textBoxLog.Multiline = true;
            this.textBoxLog.Name = "textBoxLog";
            this.textBoxLog.ReadOnly = true;
            this.textBoxLog.ScrollBars = ScrollBars.Vertical;
            this.textBoxLog.Size = new Size(757, 169);
            this.textBoxLog.TabIndex = 1;
            this.buttonStart.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.buttonStart.Location = new Point(694, 537);
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.Size = new Size(75, 23);
            this.buttonStart.TabIndex = 2;
            this.buttonStart.Text = "开始加密";
            this.buttonStart.UseVisualStyleBackColor = true;
            this.buttonStart.Click += new EventHandler(this.buttonStart_Click);
            this.buttonClear.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.buttonClear.Location = new Point(603, 537);
            this.buttonClear.Name = "buttonClear";
            this.buttonClear.Size = new Size(75, 23);
            this.buttonClear.TabIndex = 2;
            this.buttonClear.Text = "清空列表";
            this.buttonClear.UseVisualStyleBackColor = true;
            this.buttonClear.Click += new EventHandler(this.buttonClear_Click);
            this.ColumnFileName.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.ColumnFileName.HeaderText = "文件名";
            this.ColumnFileName.Name = "ColumnFileName";
            this.AutoScaleDimensions = new SizeF(6f, 12f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(781, 572);
            this.Controls.Add(this.buttonClear);
            this.Controls.Add(this.buttonStart);
            this.Controls.Add(this.textBoxLog);
            this.Controls.Add(this.dataGridViewFileList);
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "资源文件加密";
            ((ISupportInitialize) this.dataGridViewFileList).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
