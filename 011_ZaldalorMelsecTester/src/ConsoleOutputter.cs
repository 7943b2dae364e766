using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Zaldalor.MelsecTester
{
    /// <summary>
    /// Shows what is written to the console (the log's console appender) in a RichTextBox, on its
    /// UI thread, in the colour last set, keeping at most LinesWaterMark lines.
    /// </summary>
    public class ConsoleOutputter
    {
        private RichTextBox _rt;
        private Color _color;

        public int LinesWaterMark { private get; set; } = 2048;

        public void Output(RichTextBox rt)
        {
            _rt = rt;
            _color = rt.ForeColor;
            Console.SetOut(new BoxWriter(this));
        }

        public void ChangeFontColor(Color color)
        {
            _color = color;
        }

        private void Append(string text)
        {
            var color = _color;
            try
            {
                if (!_rt.IsHandleCreated || _rt.IsDisposed) return;
                _rt.BeginInvoke((Action)(() =>
                {
                    _rt.SelectionStart = _rt.TextLength;
                    _rt.SelectionLength = 0;
                    _rt.SelectionColor = color;
                    _rt.AppendText(text);

                    var over = _rt.Lines.Length - LinesWaterMark;
                    if (over > 0)
                    {
                        _rt.Select(0, _rt.GetFirstCharIndexFromLine(over));
                        _rt.SelectedText = string.Empty;
                    }
                }));
            }
            catch (InvalidOperationException)
            {
                // The window closed while a line was on its way.
            }
        }

        private class BoxWriter : TextWriter
        {
            private readonly ConsoleOutputter owner;

            public BoxWriter(ConsoleOutputter owner)
            {
                this.owner = owner;
            }

            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value) => owner.Append(value.ToString());

            public override void Write(string value) => owner.Append(value);
        }
    }
}
