using Dalravik.Logging;
using System;
using System.Linq;
using System.Windows.Forms;

namespace Zaldalor.MelsecTester
{
    internal static class Program
    {
        /// The main entry point for the application.
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // Log lines go to the console, which the window's log pane shows.
                LogUtils.Configure();
                LogUtils.AddAppender(LogUtils.CreateConsoleAppender("C1"));

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The first argument, if any, is the .mpd definition opened at start.
                Application.Run(new MainForm { MpdPath = args.FirstOrDefault() });
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }
    }
}
