/*
 * Fluent extension methods that attach, detach and tune appenders on the log4net Hierarchy
 * repository, matching appenders by Name. The add methods name an unnamed appender, activate it
 * and attach it only when the target logger holds no appender of that name. If one is found, they
 * return that existing appender instead. remove, setAdditivity and setLevel find the owning logger
 * by searching every current logger and then root.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

using Dalravik.LINQ;

using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using HLogger = log4net.Repository.Hierarchy.Logger;

namespace Dalravik.Logging
{
    public static class LINQ
    {
        /// <summary>
        /// Throws instead of returning null, because every helper here relies on Hierarchy-only
        /// logger APIs.
        /// </summary>
        private static Hierarchy Repo => LogManager.GetRepository() as Hierarchy ?? throw new InvalidOperationException("ILoggerRepository is not a Hierarchy.");

        private static HLogger RootLogger => Repo.Root;

        private static HLogger GetLogger(string loggerName) => (HLogger)Repo.GetLogger(loggerName);

        // Ensure root has at least Info if nothing is configured yet.
        private static void EnsureConfigured()
        {
            if (!Repo.Configured)
            {
                RootLogger.Level = Level.Info;
                Repo.Configured = true;
            }
        }

        private static HLogger FindLogger(IAppender appd)
        {
            AssertExt.assertFalse(StringExt.empty(appd.Name), "Appender name empty");
            // Named loggers are searched before root, so if two loggers share an appender name,
            // the first named logger wins. Returns null when no logger holds it.
            return Repo.GetCurrentLoggers().Cast<HLogger>()
                .Concat(new[] { RootLogger })
                .FirstOrDefault(logger => logger.Appenders.Cast<IAppender>().Any(a => a.Name == appd.Name));
        }

        private static IAppender FindAppender(HLogger logger, IAppender source)
        {
            if (logger == null) return null;
            // The match is by Name, not by reference, so a new instance with the same name counts
            // as a duplicate.
            return logger.Appenders.Cast<IAppender>().FirstOrDefault(a => a?.Name == source?.Name);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static IAppender addToRootLogger(this IAppender source)
        {
            EnsureConfigured();
            // For example, an unnamed CsvAppender becomes "root-CsvAppender", which also makes
            // repeated calls find it again.
            if (StringExt.empty(source.Name)) source.Name = RootLogger.Name + "-" + source.GetType().Name;
            IAppender existing = FindAppender(RootLogger, source);
            if (existing == null)
            {
                (source as IOptionHandler)?.ActivateOptions();
                RootLogger.AddAppender(source);
                return source;
            }

            return existing;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static IAppender addToLogger(this IAppender source, string loggerName)
        {
            EnsureConfigured();
            if (StringExt.empty(source.Name)) source.Name = loggerName + "-" + source.GetType().Name;
            HLogger logger = GetLogger(loggerName);
            IAppender existing = FindAppender(logger, source);
            if (existing == null)
            {
                (source as IOptionHandler)?.ActivateOptions();
                logger.AddAppender(source);
                return source;
            }

            return existing;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static IAppender @remove(this IAppender source)
        {
            HLogger logger = FindLogger(source);
            IAppender existing = FindAppender(logger, source);
            if (existing != null)
            {
                // Closed before detaching so it releases its output.
                existing.Close();
                logger.RemoveAppender(existing);
            }

            // Returns source when nothing is attached, so chained calls keep working.
            return existing ?? source;
        }

        public static IAppender setAdditivity(this IAppender source, bool additivity)
        {
            // If no logger holds the appender, a logger named after the appender is fetched or
            // created and changed instead.
            HLogger logger = FindLogger(source) ?? GetLogger(source.Name);
            logger.Additivity = additivity;
            return source;
        }

        public static IAppender setLevel(this IAppender source, Level level)
        {
            HLogger logger = FindLogger(source) ?? GetLogger(source.Name);
            logger.Level = level;
            return source;
        }

        public static IAppender setThreshold(this IAppender source, Level level)
        {
            // Only AppenderSkeleton exposes Threshold. Other appenders pass through unchanged.
            if (source is AppenderSkeleton appender) appender.Threshold = level;
            return source;
        }

        internal static object classToString(this object message)
        {
            if (message == null) return null;
            if (message is string) return message;
            try
            {
                // Class instances are rendered to text right away, while value types are returned
                // as they are.
                if (message.GetType().IsClass) return message.ToString();
                return message;
            }
            catch (Exception ex)
            {
                return "[ToString() failed: " + ex.GetType().Name + "]";
            }
        }
    }
}
