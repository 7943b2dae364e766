/*
 * Sets up log4net: it loads a configuration, creates console appenders with a shared pattern
 * layout, changes levels, thresholds and additivity, and attaches or detaches appenders on the
 * root logger or on named loggers. LogUtils is the public entry point. It reaches the log4net
 * hierarchy through LoggerUtils and delegates appender work to AppenderUtils. Every lookup goes
 * through the default repository returned by LogManager.GetRepository, so Configure should run
 * before appenders are added.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository;
using Hierarchy = log4net.Repository.Hierarchy;
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Xml;
using Dalravik.LINQ;
using Dalravik.Utils;
using System.Runtime.CompilerServices;

namespace Dalravik.Logging
{
    [Obsolete]
    internal static class AppenderUtils
    {
        public static IAppender CreateConsoleAppender(string name, Level level, ILayout layout)
        {
            return new ConsoleAppender
            {
                Name = name,
                Layout = layout,
                Threshold = level
            };
        }
        public static IAppender GetAppender(Hierarchy.Logger logger, string name)
        {
            return logger.GetAppender(name);
        }
        static bool HasAppender(Hierarchy.Logger logger, string name)
        {
            return GetAppender(logger, name) != null;
        }
        /// <summary>
        /// Does nothing when no appender has that name, or when the appender does not derive from
        /// AppenderSkeleton, because Threshold is only reachable there.
        /// </summary>
        public static void ChgThreshold(Hierarchy.Logger logger, string appenderName, Level level)
        {
            var apd = GetAppender(logger, appenderName);
            if (apd is AppenderSkeleton aps) aps.Threshold = level;
        }
        /// <summary>
        /// Replaces the layout with a new PatternLayout built from the pattern; the same name and
        /// type limits as ChgThreshold apply.
        /// </summary>
        public static void ChgLayout(Hierarchy.Logger logger, string appenderName, string pattern)
        {
            var apd = GetAppender(logger, appenderName);
            if (apd is AppenderSkeleton aps) aps.Layout = new PatternLayout(pattern);
        }
        /// <summary>
        /// Appender names act as keys. If the logger already holds an appender with this name, the
        /// new one is silently skipped and never activated. Otherwise ActivateOptions runs before
        /// attaching, so an appender such as FileAppender is ready before its first event arrives.
        /// </summary>
        public static void AddAppender(Hierarchy.Logger logger, IAppender appender)
        {
            if (!HasAppender(logger, appender.Name))
            {
                if (appender is IOptionHandler apd) apd.ActivateOptions();
                logger.AddAppender(appender);
            }
        }
        /// <summary>
        /// Closes the detached appender so it releases files or threads. Any exception from lookup,
        /// removal or Close is swallowed, so callers see no failure.
        /// </summary>
        public static void RemoveAppender(Hierarchy.Logger logger, string name)
        {
            try
            {
                if (HasAppender(logger, name))
                {
                    var apd = logger.RemoveAppender(name);
                    apd?.Close();
                }
            }
            catch (Exception)
            {
            }
        }
    }
    /// <summary>
    /// logger name is required (logger name must be defined log4net.config)
    /// </summary>
    public static class LogUtils
    {
        /// <summary>
        /// Builds an in-memory config that only sets the root level to INFO, so loggers work
        /// without a config file. No appender is added, so output appears only after one is
        /// attached.
        /// </summary>
        public static void Configure()
        {
            var cfg = new XmlDocument();
            // *called from log4net's Repository - No idea query, setting Root logger is matter!
            cfg.LoadXml("<log4net><root><level value='INFO'/></root></log4net>");
            XmlConfigurator.Configure(cfg.DocumentElement);
        }
        /// <summary>
        /// Reads log4net XML from the given path; a relative path resolves against the process
        /// working directory.
        /// </summary>
        public static void Configure(string cfgPath)
        {
            XmlConfigurator.Configure(new FileInfo(cfgPath));
        }
        public static Hierarchy.Logger RootLogger => LoggerUtils.RootLogger;
        /// <summary>
        /// LoggerUtils.GetLogger creates the logger if it does not exist yet, so this also works
        /// for names absent from the config.
        /// </summary>
        public static void ChangeAdditivity(string loggerName, bool additivity)
        {
            LoggerUtils.GetLogger(loggerName).Additivity = additivity;
        }
        public static IAppender CreateConsoleAppender() => AppenderUtils.CreateConsoleAppender(null, Level.Info, DefaultLayout); // named auto
        public static IAppender CreateConsoleAppender(string name) => AppenderUtils.CreateConsoleAppender(name, Level.Info, DefaultLayout);
        public static IAppender CreateConsoleAppender(string name, ILayout layout) => AppenderUtils.CreateConsoleAppender(name, Level.Info, layout);

        /// <summary>
        /// Late-binds Common.Logging and its log4net adapter by name, so neither is a compile-time
        /// dependency. Loading throws if either assembly is missing. The adapter is built with an
        /// empty property collection and assigned to the static LogManager.Adapter property.
        /// </summary>
        public static void CommonLogging()
        {   // common loging  ( for Spring.Net )
            NameValueCollection props = new NameValueCollection();
            var clg = Assembly.Load("Common.Logging");
            var l4n = Assembly.Load("Common.Logging.Log4Net"); //common logging log4net adapter
            var objAdt = Activator.CreateInstance(l4n.GetType("Common.Logging.Log4Net.Log4NetLoggerFactoryAdapter"), new object[] { props });
            var pi = clg.GetType("Common.Logging.LogManager").GetProperty("Adapter");
            pi.SetValue(pi, objAdt, null);
        }

        public static void ChangeLevel(Level level)
        {
            LoggerUtils.ChgLevel(RootLogger, level);
        }
        public static void ChangeLevel(string loggerName, Level level)
        {
            LoggerUtils.ChgLevel(LoggerUtils.GetLogger(loggerName), level);
        }
        public static void ChangeThreshold(string appenderName, Level level)
        {
            AppenderUtils.ChgThreshold(RootLogger, appenderName, level);
        }
        public static void ChangeThreshold(string loggerName, string appenderName, Level level)
        {
            AppenderUtils.ChgThreshold(LoggerUtils.GetLogger(loggerName), appenderName, level);
        }
        /// <summary>
        /// Pattern example: timestamp such as "03-14 09:05:07.123", thread name padded or cut to
        /// two characters, level left-aligned in five, then the message and a newline. A new layout
        /// object is built on each read.
        /// </summary>
        public static ILayout DefaultLayout => CreateLayout("%d{MM-dd HH:mm:ss.fff} %-2.2t %-5p %m%n");
        public static ILayout CreateLayout(string pattern)
        {
            return new PatternLayout(pattern);
        }
        public static void AddAppender(IAppender appender)
        {   // only root logger access (use decorator when jig extndable)
            AppenderUtils.AddAppender(RootLogger, appender);
        }
        public static void AddAppender(string loggerName, IAppender appender)
        {
            AddAppender(loggerName, appender, true/*For Log4net behavior*/);
        }
        /// <summary>
        /// An empty appender name is replaced by the logger name. A second unnamed appender added
        /// to the same logger therefore collides and is skipped. With additivity true, events also
        /// reach the root logger's appenders.
        /// </summary>
        public static void AddAppender(string loggerName, IAppender appender, bool additivity)
        {
            if (appender.Name.empty()) appender.Name = loggerName;
            var lg = LoggerUtils.GetLogger(loggerName);
            lg.Additivity = additivity;
            AppenderUtils.AddAppender(lg, appender);
        }
        public static void RemoveAppender(string name)
        {
            AppenderUtils.RemoveAppender(RootLogger, name);
        }
        public static void RemoveAppender(string loggerName, string appenderName)
        {
            AppenderUtils.RemoveAppender(LoggerUtils.GetLogger(loggerName), appenderName);
        }
    }
    [Obsolete("Use Logger class API")]
    static class LoggerUtils
    {
        /// <summary>
        /// Exists returns null for a logger never created, so this does not create one, unlike
        /// GetLogger.
        /// </summary>
        public static bool HasLogger(string loggerName)
        {
            return Repository.Exists(loggerName) != null;
        }
        public static Hierarchy.Logger GetLogger(string loggerName)
        {
            return Repository.GetLogger(loggerName) as Hierarchy.Logger;
        }
        public static void ChgLevel(Hierarchy.Logger logger, Level level)
        {
            logger.Level = level;
        }
        private static ILoggerRepository Repository => LogManager.GetRepository();

        /// <summary>
        /// The cast assumes the default repository is a log4net Hierarchy, which is the log4net
        /// default.
        /// </summary>
        public static Hierarchy.Logger RootLogger => ((Hierarchy.Hierarchy)LoggerUtils.Repository).Root;
    }
}
