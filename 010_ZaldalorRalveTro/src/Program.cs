/*
 * Starts the Windows Forms application, passing the first command-line argument to MainForm as a
 * JSON string, or an empty string when there are none. It sets up logging with a console appender
 * first, and shows any exception in a message box.
 */
using Dalravik.LINQ;
using Dalravik.Logging;
using System;
using System.Windows.Forms;

namespace Zaldalor.RalveTro
{
    internal static class Program
    {
        /// The main entry point for the application.
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                var json = args.empty() ? string.Empty : args[0];
                LogUtils.Configure();
                LogUtils.AddAppender(LogUtils.CreateConsoleAppender("C1"));

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm(json));
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

    }
}
