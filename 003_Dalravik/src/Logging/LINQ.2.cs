using System;
using System.Linq;
using System.Runtime.CompilerServices;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using Dalravik.LINQ;

namespace Dalravik.Logging
{
    
   // Since IAppender is an interface, we can add extension methods to its implementations.
    public static class LINQ
    {
        private static Hierarchy Repo
        {
            get
            {
                ILoggerRepository repo = LogManager.GetRepository();
                if (repo is Hierarchy h)
                    return h;
                else
                    throw new InvalidOperationException("ILoggerRepository is not a Hierarchy.");
            }
        }

        private static Logger RootLogger => Repo.Root;

        private static Logger GetLogger(string loggerName)
        {
            // casting because GetLogger actually returns an ILogger.
            return (Logger)Repo.GetLogger(loggerName);
        }

        private static void EnsureConfigured()
        {
            // Marking the repository configured keeps this default level from overwriting an
            // existing configuration on later calls.
            if (!Repo.Configured)
            {
                RootLogger.Level = Level.Info; // You may configure this on demand
                Repo.Configured = true;
            }
        }

        private static Logger FindLogger(IAppender appd)
        {
            AssertExt.assertFalse(appd.Name.empty(), "Appender name empty");

            // The root logger is appended because GetCurrentLoggers lists only named loggers;
            // without it an appender attached to the root could never be found.
            Logger[] allLoggers = Repo.GetCurrentLoggers().Cast<Logger>().Concat(new[] { RootLogger }).ToArray();

            Logger found = allLoggers
                .FirstOrDefault(logger => logger.Appenders.Cast<IAppender>().Any(a => a.Name == appd.Name));
            return found;
        }

        private static IAppender FindAppender(Logger logger, IAppender source)
        {
            return logger?.Appenders.Cast<IAppender>().FirstOrDefault(a => a?.Name == source?.Name);
        }

        /// <summary>
        ///  This method maintains a hack to ensure that only single 
        ///  instance of the given <paramref name="source"/> IAppender implementation
        ///  is added to the RootLogger. This should be a common
        ///  use case since RootLooger should be typically configured
        ///  from the App.Config.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static IAppender addToRootLogger(this IAppender source)
        {
            EnsureConfigured();

            // A generated name such as "root-ConsoleAppender" gives the duplicate check something
            // to compare; a second unnamed appender of the same type is treated as a duplicate.
            if (source.Name.empty())
                source.Name = RootLogger.Name + "-" + source.GetType().Name; // just some name

            // An existing appender with the same name is returned instead of the new one, so
            // callers must use the returned instance for later changes.
            IAppender curr = FindAppender(RootLogger, source);
            if (curr is null)
            {
                (source as IOptionHandler)?.ActivateOptions();
                RootLogger.AddAppender(source);
                return source;
            }
            else
                return curr; // this to ensure one instance of appender.
        }


        /// <summary>
        ///  This method maintains a hack to ensure that only single 
        ///  instance of the given <paramref name="source"/> IAppender implementation
        ///  is added to the given logger. This should be a common
        ///  use case since all other loggers should be typically configured
        ///  from the App.Config.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static IAppender addToLogger(this IAppender source, string loggerName)
        {
            EnsureConfigured();

            if (source.Name.empty())
                source.Name = loggerName + "-" + source.GetType().Name;                      // just some name

            Logger logger = GetLogger(loggerName);
            IAppender curr = FindAppender(logger, source);
            if (curr is null)
            {
                (source as IOptionHandler)?.ActivateOptions();
                logger.AddAppender(source);
                return source;
            }
            else
                return curr; // this to ensure one instance of appender.
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public static IAppender remove(this IAppender source)
        {
            // When no logger holds the appender, logger is null, FindAppender returns null and the
            // source is returned untouched.
            var logger = FindLogger(source);

            var curr = FindAppender(logger, source);
            if (curr != null)
            {
                // The appender is closed before it is detached so its resources are released while
                // it is still reachable.
                curr.Close();
                logger.RemoveAppender(curr);
            }
            return curr ?? source;
        }

        public static IAppender setAdditivity(this IAppender source, bool additivity)
        {
            Logger logger = FindLogger(source);
            // With no logger holding the appender, the setting lands on a logger named after the
            // appender, created if it does not exist.
            if (logger is null)
                logger = GetLogger(source.Name);

            logger.Additivity = additivity;
            return source;
        }

        public static IAppender setLevel(this IAppender source, Level level)
        {
            Logger logger = FindLogger(source);
            if (logger is null)
                logger = GetLogger(source.Name);

            logger.Level = level;
            return source;
        }

        public static IAppender setThreshold(this IAppender source, Level level)
        {
            // Only AppenderSkeleton exposes a threshold; other appenders are returned unchanged.
            if (source is AppenderSkeleton ase)
                ase.Threshold = level;
            return source;
        }

        internal static object classToString(this object message)
        {
            // Let the string pass
            if (message is null)
                return null;
            else if (message is string)
                return message;
            try
            {
                // Only reference types are turned into text; value types pass through as they are.
                if (message.GetType().IsClass)
                    return message.ToString();
                return message;
            }
            catch (Exception ex)
            {
                // A throwing ToString must not break logging, so the failure is reported as text
                // instead.
                return "[ToString() failed: " + ex.GetType().Name + "]";
            }
        }

    }

}
