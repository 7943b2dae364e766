/*
 * A thin wrapper over log4net's ILog. It offers short level methods (D, I, W, E, F) and variants
 * that append the caller's file, line and member from compiler caller-info attributes. Wrappers
 * are cached per Type and per name in two separate thread-safe maps, so each key gets one
 * instance. It also holds static helpers for configuring from a file, a default console appender
 * and layout, and hooks that log unhandled exceptions through a logger named "Unhandled".
 */
using System;
using log4net;
using log4net.Config;
using log4net.Layout;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using Dalravik.Utils;
using Dalravik.Concurrent;
using Dalravik.LINQ;
using System.Threading;
using System.Linq;

namespace Dalravik.Logging 
{
    public class Logger // Sugar
    {
        private static readonly string NewLine = Environment.NewLine;
        private const string CalledAt = "call@";
        /// <summary>
        /// The two caches are independent, so GetLogger(typeof(X)) and GetLogger("X") return
        /// different wrappers even when they share one log4net logger.
        /// </summary>
        static readonly TsMap<Type, Logger> _mapTypeLogger = new TsMap<Type, Logger>();
        static readonly TsMap<string, Logger> _mapNameLogger = new TsMap<string, Logger>();
        /// <summary>
        /// Static fields initialize in textual order, so the name map already exists when this call
        /// runs; moving this line above the maps would break type initialization.
        /// </summary>
        static readonly Logger _logger = GetLogger("Unhandled");
        private ILog _ilog;
        private Logger() {}
        /// <summary>
        /// Frame 0 is this method and frame 1 is its caller, so the logger is keyed by the calling
        /// method's declaring type.
        /// </summary>
        public static Logger GetLogger()
        {
            var frames = new StackTrace();
            Assert.IsTrue(frames.FrameCount > 0, "StackTrace is 0");
            return GetLogger(frames.GetFrame(1).GetMethod().DeclaringType);
        }
        public static Logger GetLogger(Type type) 
        { 
            return _mapTypeLogger.GetOrAdd(type, k => new Logger { _ilog = LogManager.GetLogger(k) });
        }
        public static Logger GetLogger(string name) 
        { 
            return _mapNameLogger.GetOrAdd(name, k => new Logger { _ilog = LogManager.GetLogger(k) });
        }
        public bool IsDE => _ilog.IsDebugEnabled; // Logger Utility
        public void Dctx(string message
            , [CallerLineNumber]int line = 0
            , [CallerFilePath]string file = "")
        {
            if (IsDE) _ilog.Debug($"{message} {CalledAt}{Path.GetFileNameWithoutExtension(file)}:{line}");
        }
        public void D(string message)
        {
            if (IsDE) _ilog.Debug(message);
        }
        public void I(object message)
        {   // for trace check more then 2 props, mostly using D(Debug), Must
            // and Error are mandatory  rule for production
            if (_ilog.IsInfoEnabled) _ilog.Info(LINQ.classToString(message));
        }
        /// <summary>
        /// Without arguments the text goes out unformatted, so braces in a plain message do not
        /// trigger a format exception.
        /// </summary>
        public void I(string format, params object[] args)
        { 
            if (_ilog.IsInfoEnabled)
            {
                if (args.empty()) _ilog.Info(format);
                else _ilog.InfoFormat(format, args);
            }
        }
        public void Ictx(string message
            , [CallerLineNumber]int line = 0
            , [CallerFilePath]string file = "")
        {
            if (_ilog.IsInfoEnabled) _ilog.Info($"{message} {CalledAt}{Path.GetFileNameWithoutExtension(file)}:{line}");
        }
        /// <summary>
        /// Unlike D and I, the warning methods do not check whether the level is enabled first;
        /// log4net filters afterwards.
        /// </summary>
        public void W(object message) 
        { 
            _ilog.Warn(LINQ.classToString(message));
        }
        public void W(string format, params object[] args) 
        { 
            if (args.empty()) _ilog.Warn(format);
            else _ilog.WarnFormat(format, args);
        }
        public void Wctx(string message
            , [CallerLineNumber]int line = 0
            , [CallerFilePath]string file = ""
            , [CallerMemberName]string member = "")
        {
            _ilog.Warn($"{message} {CalledAt}{member} {Path.GetFileName(file)}:{line}");
        }
        /// <summary>
        /// The output puts the exception text first, then a new line with the caller. Example: "
        /// call@Run Error Worker.cs:42", here with the file extension kept.
        /// </summary>
        public void E(Exception ex
            , [CallerLineNumber]int line = 0
            , [CallerFilePath]string file = ""
            , [CallerMemberName]string member = "") 
        { 
            _ilog.Error($"{ex}{NewLine} {CalledAt}{member} Error {Path.GetFileName(file)}:{line}"); 
        }
        public void E(string message
            , [CallerLineNumber]int line = 0
            , [CallerFilePath]string file = ""
            , [CallerMemberName]string member = "")
        {
            _ilog.Error($"{message}{NewLine} {CalledAt}{member} Error {Path.GetFileName(file)}:{line}");
        }
        [Obsolete("No File,Line info - recommend E(string or Exception)")]
        public void E(string format, params object[] args) 
        { 
            if (args.empty()) _ilog.Error(format);
            else _ilog.ErrorFormat(format, args);
        }
        public void F(string message
            , [CallerLineNumber]int line = 0
            , [CallerFilePath]string file = ""
            , [CallerMemberName]string member = "")
        {
            _ilog.Fatal($"{message}{NewLine} {CalledAt}{member} Fatal {Path.GetFileName(file)}:{line}");
        }
        void F(string format, params object[] args) 
        { 
            if (args.empty()) _ilog.Fatal(format);
            else _ilog.FatalFormat(format, args);
        }
        public static void Configure(string configPath)
        {
            XmlConfigurator.Configure(new FileInfo(configPath));
        }
        // sugar utils
        public static log4net.Appender.ConsoleAppender CreateConsoleAppender()
        {   // make simple,  but enough default console appender
            var apd = new log4net.Appender.ConsoleAppender();
            apd.Layout = DefaultLayout;
            apd.Threshold = log4net.Core.Level.Info;
            return apd;
        }
        internal static ILayout DefaultLayout => CreateLayout("%d{MM-dd HH:mm:ss.fff} %-2.2t %-5p %m%n");
        internal static ILayout CreateLayout(string pattern)
        {
            return new PatternLayout(pattern);
        }

        // unhandled handle start

        public static void UnhandledExCrash() // unhandled exceptions
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                try
                {
                    if (args.ExceptionObject is Exception e)
                    {
                        _logger.E("Crash by1 "+e?.ToString());
                        return;
                    }
                    _logger.E("Crash by2 "+args.ExceptionObject?.ToString());
                }
                catch
                {
                }
            };
        }

        /// <summary>
        /// Works through reflection so there is no compile-time dependency on WinForms. If
        /// System.Windows.Forms cannot be loaded, the outer catch ends the call quietly. UI-thread
        /// exceptions are then logged via ThreadException, and the mode set to CatchException
        /// routes them there.
        /// </summary>
        public static void UnhandledExWinForms() 
        {
            // take a reflection => avoid to runtime error because not exists class-name (WinForms,WPF)
            // WPF not cared
            try
            {
                // ensure load System.Windows.Forms assembly
                var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name.Equals("System.Windows.Forms")); 
                if(asm == null) asm = Assembly.Load("System.Windows.Forms");
                if (asm == null) return;
                var tApp = asm.GetType("System.Windows.Forms.Application");
                if (tApp != null)
                {
                    ThreadExceptionEventHandler eh = new ThreadExceptionEventHandler(Handler);
                    tApp.GetEvent("ThreadException")?.AddEventHandler(null, eh); // ThreadException-Attach
                    var tUem = asm.GetType("System.Windows.Forms.UnhandledExceptionMode");
                    if (tUem != null)
                    {
                        // WinForms accepts SetUnhandledExceptionMode only before its first window
                        // is created. If called later, Invoke throws and the outer catch swallows
                        // it, but the ThreadException handler stays attached.
                        var miUem = tApp.GetMethod("SetUnhandledExceptionMode", new Type[] { tUem });
                        if (miUem != null)
                        {
                            var enUem = tUem.enumTypeOf("CatchException");
                            miUem.Invoke(null, new object[] { enUem });
                        }
                    }
                }
            }
            catch { }
            void Handler(object sender, ThreadExceptionEventArgs args) 
            {
                try 
                {
                    _logger.E(args.Exception);
                }
                catch 
                {
                }
            }
        }
        // unhandled handle end
    }
}
