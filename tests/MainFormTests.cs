/*
 * Drives MainForm through a shown form: one test renders an existing and a missing file and checks
 * text and fonts, the other sends three pipe batches and checks which tabs appear.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MdViewerApp
{
    public class MainFormTests
    {
        [Fact]
        public void GivenFilesOpenRendered()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "# Title\n\n**bold** `code`\n\n- item\n");
            // The second path does not exist, so its tab holds the exception message.
            var form = new MainForm(new[] { file, file + "x" }, Path.GetFileName(file));
            form.Show();
            var tabs = (TabControl)form.Controls[0];
            var view = (RichTextBox)tabs.TabPages[0].Controls[0];
            Assert.Equal("Title\n\nbold code\n\n\u2022 item\n\n", view.Text);
            // The title plus its blank line takes seven characters, so bold spans 7 to 11 and code
            // starts at 12.
            view.Select(7, 4);
            Assert.True(view.SelectionFont.Bold);
            view.Select(12, 4);
            Assert.NotEqual(view.Font.Name, view.SelectionFont.Name);
            Assert.Contains("Could not find", tabs.TabPages[1].Controls[0].Text);
        }

        [Fact]
        public void PipeMessagesOpenTheirPaths()
        {
            var form = new MainForm(new string[0], "MarkdownViewer.RenreTia.GaltaVex");
            form.Show();
            var tabs = (TabControl)form.Controls[0];
            var send = (Action<string[]>)Delegate.CreateDelegate(typeof(Action<string[]>), typeof(MainForm).Assembly.GetType("MdViewerApp.Program"), "SendToExistingInstance");
            send(new[] { "a.md", "b.md" });
            send(new string[0]);
            send(new[] { "c.md" });
            // Pumping DoEvents lets the queued BeginInvoke calls run; the empty batch adds no tab,
            // so c.md lands third.
            SpinWait.SpinUntil(() => { Application.DoEvents(); return tabs.TabCount > 2; }, 5000);
            Assert.Equal("c.md", tabs.TabPages[2].Text);
        }
    }
}
