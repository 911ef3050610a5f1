/*
 * Renders Markdown files read-only, one tab per path. Paths come from the constructor once the
 * form loads, then from a background named-pipe listener that hands each batch to the UI thread.
 * Leaf blocks are walked in document order, their inlines are recursed, and each appended piece
 * gets its font through a selection.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace MdViewerApp
{
    public class MainForm : Form
    {
        private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };

        public MainForm(string[] args, string pipeName)
        {
            Controls.Add(tabs);
            // The background flag keeps the listener thread from holding the process open after
            // the form closes.
            Load += (sender, e) =>
            {
                OpenFiles(args);
                new Thread(() => Listen(pipeName)) { IsBackground = true }.Start();
            };
        }

        private void Listen(string pipeName)
        {
            var server = new NamedPipeServerStream(pipeName, PipeDirection.In);
            while (true)
            {
                server.WaitForConnection();
                // ReadToEnd waits until the client closes its end; an empty message splits into
                // one empty string, which OpenFiles skips.
                var paths = new StreamReader(server).ReadToEnd().Split('\n');
                server.Disconnect();
                // Controls belong to the UI thread, so the batch is queued there without blocking
                // the next connection.
                BeginInvoke((Action)(() => { OpenFiles(paths); Activate(); }));
            }
        }

        private void OpenFiles(string[] paths)
        {
            foreach (var path in paths.Where(path => path.Length > 0))
            {
                var view = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true };
                // Adding the tab before reading lets a file that fails to read still show its
                // exception message.
                tabs.TabPages.Add(new TabPage(Path.GetFileName(path)) { Controls = { view } });
                try
                {
                    foreach (var block in Markdown.Parse(File.ReadAllText(path)).Descendants<LeafBlock>())
                    {
                        // Heading size shrinks by two points per level: level 1 gives 18 pt, level
                        // 3 gives 14 pt.
                        var font = block is HeadingBlock heading
                            ? new Font(Font.FontFamily, 20 - 2 * heading.Level, FontStyle.Bold)
                            : block is CodeBlock ? new Font(FontFamily.GenericMonospace, 9) : Font;
                        Append(view, block.Parent is ListItemBlock ? "\u2022 " : "", font);
                        // Blocks without parsed inlines, such as code blocks, fall back to their
                        // raw lines.
                        Append(view, (Inline)block.Inline ?? new LiteralInline(block.Lines.ToString()), font);
                        Append(view, "\n\n", Font);
                    }
                }
                catch (Exception ex)
                {
                    view.Text = ex.Message;
                }
            }
        }

        private static void Append(RichTextBox view, Inline inline, Font font)
        {
            if (inline is EmphasisInline emphasis)
            {
                // A delimiter count of two adds bold and any other count adds italic, on top of
                // the inherited style, so nested emphasis combines both.
                font = new Font(font, font.Style | (emphasis.DelimiterCount == 2 ? FontStyle.Bold : FontStyle.Italic));
            }

            // Children inherit the font; inline types matched by no branch add no text.
            if (inline is ContainerInline container)
            {
                foreach (var child in container)
                {
                    Append(view, child, font);
                }
            }
            else if (inline is CodeInline code)
            {
                Append(view, code.Content, new Font(FontFamily.GenericMonospace, 9));
            }
            else if (inline is LiteralInline || inline is LineBreakInline)
            {
                Append(view, inline is LiteralInline ? inline.ToString() : "\n", font);
            }
        }

        private static void Append(RichTextBox view, string text, Font font)
        {
            // Mono can lose a font set on an empty selection.
            view.AppendText(text);
            // Selects exactly the appended range: appending two newlines after five characters
            // selects from index 5 for length 2.
            view.Select(view.TextLength - text.Length, text.Length);
            view.SelectionFont = font;
            view.DeselectAll();
        }
    }
}
