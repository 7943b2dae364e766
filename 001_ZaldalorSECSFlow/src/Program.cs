/*
 * Starts the Windows Forms application. It installs the library's unhandled-exception handling and
 * the visual-style settings, configures logging with a console appender, then runs the main form
 * until it closes.
 */
using Dalravik;
using Dalravik.Logging;
using System;
using System.Windows.Forms;


namespace Zaldalor.SECSFlow {

  static class Program {
    private static Logger logger = Logger.GetLogger();
    public const string VERSION = "v4.17.6";

    [STAThread]
    static void Main(string[] args)  {
      Dalravik.Logging.Logger.UnhandledExWinForms();
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      LogUtils.Configure();
      LogUtils.AddAppender(LogUtils.CreateConsoleAppender());
      // Exactly one command-line argument is handed to the main form; none, or more than one,
      // passes null.
      Application.Run(new MainForm(args.Length.Equals(1) ? args[0] : null));
    }

  }
}
