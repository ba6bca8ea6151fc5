/*
 * Tests MainForm through its own controls. Each test writes files under a fresh temp folder and
 * drops them onto the file grid by calling the grid's protected drag handlers. It then checks the
 * grid rows, the log text and the file bytes. The constructor creates and shows a new form and
 * folder for each test, and Dispose closes the form and deletes the folder with its contents.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace 加密资源.Tests
{
    // One class, so that xunit never runs two forms at once.
    public class MainFormTests : IDisposable
    {
        private readonly MainForm form = new MainForm();
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"));

        public MainFormTests()
        {
            Directory.CreateDirectory(folder);
            form.Show();
        }

        public void Dispose()
        {
            form.Close();
            Directory.Delete(folder, true);
        }

        private DataGridView Grid => (DataGridView) form.Controls["dataGridViewFileList"];

        private string Log => form.Controls["textBoxLog"].Text;

        private string[] Listed => Grid.Rows.Cast<DataGridViewRow>().Select(row => (string) row.Cells[0].Value).ToArray();

        /// <summary>
        /// Calls the named protected Control handler on the grid through reflection. It returns the
        /// args so a test can read the Effect the handler set.
        /// </summary>
        private DragEventArgs Raise(string handler, IDataObject data)
        {
            var args = new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.All);
            typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Grid, new object[] { args });
            return args;
        }

        private void Drop(params string[] paths) => Raise("OnDragDrop", new DataObject(DataFormats.FileDrop, paths));

        /// <summary>
        /// Creates any subfolder in name first, so nested names like sub/b.TXT can be written.
        /// </summary>
        private string Write(string name, params byte[] bytes)
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void DropListsEveryTxtFileBeneathAFolderLowercased()
        {
            Write("a.txt", 1);
            Write(Path.Combine("sub", "b.TXT"), 2);
            Write("c.dat", 3);

            Drop(folder);

            // Only .txt files are listed, including those in subfolders and regardless of case,
            // and b.TXT is listed with a lowercase extension; order is ignored.
            Assert.Equal(new[] { Path.Combine(folder, "a.txt"), Path.Combine(folder, "sub", "b.txt") }.OrderBy(p => p), Listed.OrderBy(p => p));
            // A drag that carries text instead of file paths is refused.
            Assert.Equal(DragDropEffects.None, Raise("OnDragEnter", new DataObject(DataFormats.Text, "a.txt")).Effect);
        }

        [Fact]
        public void ClearEmptiesTheList()
        {
            Drop(Write("a.txt", 1));
            Assert.Single(Listed);

            ((Button) form.Controls["buttonClear"]).PerformClick();

            Assert.Empty(Listed);
        }

        [Fact]
        public void StartOnAnEmptyListLogsAHint()
        {
            var start = (Button) form.Controls["buttonStart"];

            start.PerformClick();

            Assert.Contains("请先拖入DNT文件后，再进行加密！", Log);
            Assert.True(start.Enabled);
        }

        [Fact]
        public void EncryptXorsWholeWordsBeforeTheLastFourBytesAndASecondPassRestores()
        {
            byte[] original = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };
            string ten = Write("ten.txt", original);
            string gone = Write("gone.txt", 1, 2, 3, 4, 5, 6);
            string four = Write("four.txt", 1, 2, 3, 4);
            Drop(ten, gone, four);
            // Deleting gone after the drop leaves it in the list but unreadable, so the pass must
            // log a failure for it and go on to four.
            File.Delete(gone);
            var start = (Button) form.Controls["buttonStart"];
            start.Enabled = false;
            // Binds the form's private ConvertedThread so the pass runs synchronously on the test
            // thread.
            var pass = (Action) Delegate.CreateDelegate(typeof(Action), form, "ConvertedThread");

            form.Close();
            Assert.False(form.IsDisposed);
            pass();

            byte[] key = BitConverter.GetBytes(843285267U);
            // For the ten-byte file, bytes 0 to 7 are XORed with key[i % 4] and bytes 8 and 9 are
            // unchanged.
            Assert.Equal(original.Select((b, i) => i < 8 ? (byte) (b ^ key[i % 4]) : b), File.ReadAllBytes(ten));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(four));
            string[] lines = Log.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(4, lines.Length);
            Assert.EndsWith("加密文件：" + ten, lines[0]);
            Assert.Contains("加密失败：" + gone, lines[1]);
            Assert.EndsWith("加密文件：" + four, lines[2]);
            Assert.EndsWith("全部加密完成", lines[3]);
            Assert.True(start.Enabled);

            pass();

            // XOR with the same key undoes itself, so a second pass restores the original bytes.
            Assert.Equal(original, File.ReadAllBytes(ten));
        }
    }
}
