/*
 * Hands out NLog loggers named by a type's full name, and turns one such logger off or back on at
 * runtime by adding or removing a single named rule in the global configuration.
 */
using NLog;
using NLog.Config;
using NLog.Targets;

namespace QuaroFen.Tortenix.Workbench.Core.DiagnosticLogs
{
    /// <summary>
    /// Loggers are named after their class. Disabling one puts a final rule that writes to nowhere
    /// in front of the configuration, which swallows that logger's messages until it is removed.
    /// </summary>
    internal class DiagnosticLogger : IDiagnosticLogger
    {
        /// <summary>
        /// Serialises the read, change and apply of the shared configuration, so two concurrent
        /// calls cannot lose each other's rules.
        /// </summary>
        private readonly object _lock = new object();

        public ILogger GetLogger<T>() => LogManager.GetLogger(typeof(T).FullName);

        public void DisableLogger<T>()
        {
            lock (_lock)
            {
                // When no configuration exists, a new empty one is used, so disabling still works
                // before logging has been set up.
                var configuration = LogManager.Configuration ?? new LoggingConfiguration();
                // The rule name is looked up first, so repeated disables leave exactly one rule.
                if (FindSilencingRule(configuration, typeof(T).FullName) == null)
                {
                    var rule = new LoggingRule(typeof(T).FullName, LogLevel.Trace, LogLevel.Fatal, new NullTarget()) { Final = true, RuleName = SilencingRuleName(typeof(T).FullName) };
                    // Index 0 puts the rule ahead of every other rule, and Final stops later rules
                    // from seeing the message.
                    configuration.LoggingRules.Insert(0, rule);
                }

                Apply(configuration);
            }
        }

        public void EnableLogger<T>()
        {
            lock (_lock)
            {
                // Does nothing when there is no configuration or the logger was not disabled.
                var configuration = LogManager.Configuration;
                var rule = configuration == null ? null : FindSilencingRule(configuration, typeof(T).FullName);
                if (rule != null)
                {
                    configuration.LoggingRules.Remove(rule);
                    Apply(configuration);
                }
            }
        }

        private static string SilencingRuleName(string loggerName) => "silenced:" + loggerName;

        private static LoggingRule FindSilencingRule(LoggingConfiguration configuration, string loggerName)
        {
            return configuration.FindRuleByName(SilencingRuleName(loggerName));
        }

        private static void Apply(LoggingConfiguration configuration)
        {
            // Assigning a different configuration object installs it; when the live object was
            // edited in place, ReconfigExistingLoggers makes existing loggers pick up the changed
            // rules.
            if (LogManager.Configuration != configuration)
            {
                LogManager.Configuration = configuration;
            }
            else
            {
                LogManager.ReconfigExistingLoggers();
            }
        }
    }
}
