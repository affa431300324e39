/*
 * Provides the agent's diagnostic file logging. A static constructor first reads the log level,
 * the file size limit and the retention days from the agent config. It then picks a log folder by
 * host (Azure, Linux or Windows temp) and builds one shared logger and a LogRetentionPurger. Each
 * TracingScope instance holds a scope name and a scope type id, and its Trace and TraceFormat
 * methods filter by severity against the shared level. Each written entry is prefixed with the
 * thread id and current trace id and gets a numeric event id built from severity, scope type id
 * and event id. Settings errors found before the logger exists are held and written as warnings
 * once it is built; if logging is None or setup fails, the shared logger stays null and Trace
 * writes nothing.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Logging;
using ValvaVio.Instrumentation.Internal;
using System.Runtime.InteropServices;

namespace ValvaVio.Instrumentation
{
    public class TracingScope
    {
        /// <summary>
        /// Severities are ordered so a smaller number is more severe, and a message is written when
        /// its severity is less than or equal to the configured level. With the default Info (3),
        /// Fatal, Error, Warning and Info pass while Debug (4) and Trace (6) are dropped.
        /// </summary>
        public enum LogLevel
        {
            Fatal = 0,
            Error = 1,
            Warning = 2,
            Info = 3,
            Debug = 4,
            /// <summary>
            /// There is no level 5, so a config value of "5" parses but fails the IsDefined check
            /// in LoadLogSettings and is rejected.
            /// </summary>
            Trace = 6, 
            /// <summary>
            /// None (10) turns logging off: the static constructor then builds no logger, so every
            /// Trace call returns at its null check.
            /// </summary>
            None = 10    
        }

        /// <summary>
        /// Formats the local current date as a four-digit year, two-digit month and two-digit day
        /// joined by hyphens.
        /// </summary>
        public static string GetDateTime()
        {
            return DateTime.Now.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Instance accessor for the shared static path, which is folder plus file name without the
        /// .log extension. It stays null when logging is None or setup fails before the path is
        /// assigned.
        /// </summary>
        public string BaseLogFilePath
        {
            get { return _baseLogFilePath; }
        }

        /// <summary>
        /// Shared by all instances; starts at Info and is replaced by the config value in
        /// LoadLogSettings during the static constructor, which runs before any instance can read
        /// it.
        /// </summary>
        private static LogLevel _tracingLevel = LogLevel.Info;
        /// <summary>
        /// File size limit in bytes handed to AddFile; replaced only by a positive LogFileMaxSize
        /// from the config.
        /// </summary>
        private static long _logFileMaximumSizeBytes = 10000000; //10 MB default;
        /// <summary>
        /// Days handed to both AddFile and LogRetentionPurger; replaced only by a positive
        /// LogRetentionDays from the config.
        /// </summary>
        private static int _logRetentionDays = 45; //45 days;
        /// <summary>
        /// Scope name set by the constructor and written right after the trace id in each entry.
        /// </summary>
        private string _tracingScope;
        /// <summary>
        /// Scope type id set by the constructor; FormatEventId adds it into the numeric event id of
        /// every entry.
        /// </summary>
        private int _scopeTypeId;
        private const string LOG_FILE_PREFIX = "DotNetAgentLog_";
        private const string LOG_FILE_DIRECTORY = "ValvaVio";
        private const string LOG_FILE_EXTENSION = ".log";
        private static string _baseLogFilePath;
        /// <summary>
        /// Single logger shared by all scopes; null until setup succeeds, and it stays null when
        /// logging is None or setup throws before it is assigned.
        /// </summary>
        private static ILogger _logger;
        /// <summary>
        /// Created after the logger; Trace calls its Check after each write, and the
        /// null-conditional call covers the cases where it was never built.
        /// </summary>
        private static LogRetentionPurger _purger;
        const string TRACE_SOURCE_NAME = "Solsarix.ValvaVio";

        /// <summary>
        /// Exposes the configured level as its enum number, for example 3 for Info.
        /// </summary>
        public static int TracingLevel
        {
            get { return (int)_tracingLevel; }
        }

        public static bool IsLoggingDisabled
        {
            get
            {
                // Only the configured None level counts here; a logger that failed to build still
                // reports false.
                if (_tracingLevel == LogLevel.None)
                {
	                return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Both WEBSITE_SITE_NAME and WEBSITE_INSTANCE_ID must be non-empty process variables, and
        /// the instance id is checked only when the site name is set. The static constructor's
        /// Azure branch reads the instance id again to build the file name.
        /// </summary>
        private static bool IsRunningAzure()
        {
	       bool isAzure = false;
           if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME", EnvironmentVariableTarget.Process)))
           {
               isAzure = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_INSTANCE_ID", EnvironmentVariableTarget.Process));
            }
            return isAzure;
        }

#pragma warning disable CA1065
        /// <summary>
        /// Static Ctor to initialize the Logger.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        static TracingScope()
        {
            // Settings problems are held in these two locals because no logger exists yet; they
            // are written as warnings after the logger is built further down.
            var logSettingsMessage = String.Empty;
            Exception logSettingLoadException = null;
            try
            {
                // A LogSettingsException keeps whatever was set before the throw, so a bad size or
                // retention value still keeps a parsed LogLevel, while a bad LogLevel keeps the
                // default Info.
                LoadLogSettings();
            }
            catch (LogSettingsException logSettingsEx)
            {
                logSettingsMessage = logSettingsEx.Message;
            }
            catch (Exception logSettingsLoadEx)
            {
                // Any other exception from loading is kept whole so that the warning written later
                // carries its details.
                logSettingLoadException = logSettingsLoadEx;
            }

            try
            {
                //Check to see if Logging is disabled; no more action required
                if (_tracingLevel == LogLevel.None)
                {
                    // Returning here leaves _logger, _purger and _baseLogFilePath null, which
                    // Trace and the instance constructor handle through their null checks.
                    return;
                }

                var factory = new LoggerFactory();
                // The configured level mapped to the framework's levels is passed to AddFile;
                // Trace maps each message's own severity again when writing.
                var level = GetFrameworkLogLevel(_tracingLevel);

                //Base log file name
                var entryAssemblyName = GetLogFileName();

                //root path to log file
                string logFilePath = string.Empty;

                // Three layouts follow. On Azure the folder is HOME (or /home on
                // Linux)/LogFiles/ValvaVio and the name gains the instance id and machine name. On
                // other Linux hosts the folder is /var/tmp/valvavio, and elsewhere it is the
                // machine-level TEMP folder plus ValvaVio.
                if (IsRunningAzure())
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        logFilePath = "/home";
                    }
                    else {
                        logFilePath = Environment.GetEnvironmentVariable("HOME", EnvironmentVariableTarget.Process);
                    }
                    // An empty or missing HOME falls back to the current user's temp path.
                    if (string.IsNullOrEmpty(logFilePath))
                    {
                        logFilePath = System.IO.Path.GetTempPath();
                    }
                    // Example: with HOME set to D:\home the folder becomes
                    // D:\home\LogFiles\ValvaVio; CreateDirectory leaves an existing folder as it
                    // is.
                    logFilePath = System.IO.Path.Combine(logFilePath, "LogFiles", LOG_FILE_DIRECTORY);
                    System.IO.Directory.CreateDirectory(logFilePath);
                    string instanceId = Environment.GetEnvironmentVariable("WEBSITE_INSTANCE_ID", EnvironmentVariableTarget.Process);
                    // Example of the resulting name: DotNetAgentLog_MyApp_ followed by the first
                    // six characters of the instance id, an underscore and the COMPUTERNAME value.
                    string machineName = Environment.GetEnvironmentVariable("COMPUTERNAME", EnvironmentVariableTarget.Process);
                    //Adjust the base name to have the App name, instance id and machine name instead of process name
                    entryAssemblyName = string.Format("{0}_{1}_{2}", entryAssemblyName, instanceId.Substring(0, 6), machineName);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    // A fixed folder under /var/tmp is used here rather than the process temp
                    // path, and it is created up front.
                    logFilePath = System.IO.Path.Combine("/", "var", "tmp", "valvavio");
                    System.IO.Directory.CreateDirectory(logFilePath);
                }
                else
                {
                    //use the "Temp" environment variable no user environment variable
                    logFilePath = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine);
                    // An empty or missing machine TEMP value falls back to the current user's temp
                    // path.
                    if (string.IsNullOrEmpty(logFilePath))
                    {
                        logFilePath = System.IO.Path.GetTempPath();
                    }
                    // Reading the machine-level TEMP keeps the folder independent of the running
                    // user's own TEMP setting, unless that machine value is empty.
                    logFilePath = System.IO.Path.Combine(logFilePath, LOG_FILE_DIRECTORY);
                }
                // Kept without the extension; the file handed to AddFile adds .log, for example
                // <temp>\ValvaVio\DotNetAgentLog_MyApp.log.
                _baseLogFilePath = System.IO.Path.Combine(logFilePath, entryAssemblyName);

                factory.AddFile(_baseLogFilePath + LOG_FILE_EXTENSION, level, null, false, _logFileMaximumSizeBytes, _logRetentionDays);
                // Every TracingScope writes through this one category; the scope name is carried
                // inside the message text instead.
                _logger = factory.CreateLogger("DotNetAgent");

                _logger.LogInformation("TracingScope: LogLevel is {0}. The log level can be configured in the agent.config file.", _tracingLevel);
                // The held settings message is written only now that the logger exists; for
                // example a LogFileMaxSize of 0 yields "Invalid LogFileMaxSize value: 0" as a
                // warning.
                if (!string.IsNullOrEmpty(logSettingsMessage))
                {
                    _logger.LogWarning(logSettingsMessage);
                }
                if (logSettingLoadException != null)
                {
                    _logger.LogWarning(logSettingLoadException, "Unexpected exception while loading log settings");
                }
                // The purger receives the same base name and folder as the log file, together with
                // the retention days.
                _purger = new LogRetentionPurger(entryAssemblyName, logFilePath, _logRetentionDays);
            }
            catch (Exception ex)
            {
                // Any setup failure falls back to a short-lived console logger only to report it.
                // _logger stays null afterwards unless it was assigned before the throw.
                try
                {
                    // Error in Creating a Logger, attempt to use the ConsoleLogger to log this issue.
                    using (var traceFactory = LoggerFactory.Create(builder => builder.AddConsole()))
                    {
                        var traceLogger = traceFactory.CreateLogger("DotNetAgent");
                        // Only the exception message is written, and any error here is swallowed,
                        // so nothing escapes the static constructor; an escaping exception would
                        // make every later use of TracingScope throw a
                        // TypeInitializationException.
                        traceLogger.LogError(string.Format("There was an error creating the Logger: {0}", ex.Message));
                    }                                    
                }
                catch (Exception)
                {
                    // if anything happens, default to noop
                }                
            }
        }
#pragma warning restore CA1065

        /// <summary>
        /// Loads log settings from the agent config file.
        /// </summary>
        private static void LoadLogSettings()
        {
            // The config path comes from OboeInit.ValvaVioConfig and is opened as a mapped exe
            // configuration, whose appSettings supply LogLevel, LogFileMaxSize and
            // LogRetentionDays.
            var oboeAgentConfig = OboeInit.ValvaVioConfig;

            var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = oboeAgentConfig};
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

            if (configuration == null)
            {
                // The message names the level in force, the default Info, since nothing has
                // changed on this path.
                throw new LogSettingsException(string.Format("TracingScope: Cannot find agent.config file: {0}. Defaulting to {1}.", oboeAgentConfig, _tracingLevel.ToString()));
            }

            var keyValueElement = configuration.AppSettings.Settings["LogLevel"];
            // A missing LogLevel key keeps the current level and still goes on to read the file
            // settings.
            if (keyValueElement != null)
            {
                var logLevel = keyValueElement.Value;
                // A name in any case, such as "debug", or the number of a defined level, such as "4".
                if (!Enum.TryParse(logLevel, true, out TracingScope.LogLevel parsedLevel) || !Enum.IsDefined(typeof(TracingScope.LogLevel), parsedLevel))
                {
                    // TryParse alone would accept any integer, so IsDefined also rejects values
                    // like "5" or "99". Either failure throws before any file setting is read,
                    // leaving size and retention at their defaults.
                    throw new LogSettingsException(string.Format("TracingScope: Unable to parsed LogLevel in agent.config: {0}. Defaulting to {1}.", logLevel, _tracingLevel.ToString()));
                }
                _tracingLevel = parsedLevel;
            }

            // load other settings for logging;
            if (_tracingLevel != LogLevel.None)
            {
               // Skipped when logging is off, since the static constructor then builds no file
               // logger.
               LoadLogFileSettings(configuration);            
            }
            
        }

        /// <summary>
        /// Gets the Logging file name appended with the <see cref="LOG_FILE_PREFIX"/>
        /// </summary>
        /// <returns>input ("LOG_FILE_PREFIX" + processName)</returns>
        private static string GetLogFileName()
        {
            // Under ASP.NET there is no entry assembly: the process name stands in for it.
            string entryAssemblyName = Assembly.GetEntryAssembly()?.GetName().Name ?? Process.GetCurrentProcess().ProcessName;
            // Strips every character that is invalid in a file name or path from the assembly or
            // process name, then adds the prefix; for example a/b becomes DotNetAgentLog_ab.
            string invalidFilename = new string(System.IO.Path.GetInvalidFileNameChars())
                + new string(System.IO.Path.GetInvalidPathChars());
            for (int i = 0; i < invalidFilename.Length; i++)
            {
                var ch = invalidFilename[i];
                // Replace removes all occurrences of the character at once; a character listed
                // twice in the combined set only repeats a pass that changes nothing.
                entryAssemblyName = entryAssemblyName.Replace(ch.ToString(), "");
            }

            return LOG_FILE_PREFIX + entryAssemblyName;
        }

        /// <summary>
        /// Sets the log settings of Log File Max Size and Log Retention Days based on the file settings
        /// </summary>
        private static void LoadLogFileSettings(Configuration configuration)
        {
            // Both keys are optional and accept only positive whole numbers. A missing key keeps
            // the default, while zero, a negative or a non-numeric value throws a
            // LogSettingsException. A bad LogFileMaxSize throws before LogRetentionDays is read,
            // so retention keeps its default.
            var keyValueMaxSize = configuration.AppSettings.Settings["LogFileMaxSize"];
            if (keyValueMaxSize != null)
            {
                var sLogFileMaxSize = keyValueMaxSize.Value;
                long maxsize;
                // Example: "5000000" sets a 5,000,000-byte limit, while "10MB" fails TryParse and
                // throws.
                if (long.TryParse(sLogFileMaxSize, out maxsize) && maxsize > 0)
                {
                    _logFileMaximumSizeBytes = maxsize;
                }
                else
                {
                    throw new LogSettingsException(string.Format("Invalid LogFileMaxSize value: {0}", sLogFileMaxSize));
                }
            }
            var keyValueRetention = configuration.AppSettings.Settings["LogRetentionDays"];
            if (keyValueRetention != null)
            {
                var sLogFileRetentionDays = keyValueRetention.Value;
                int retention;
                // Example: "30" passes 30 days to AddFile and the purger, while "0" throws.
                if (int.TryParse(sLogFileRetentionDays, out retention) && retention > 0)
                {
                    _logRetentionDays = retention;
                }
                else
                {
                    throw new LogSettingsException(string.Format("Invalid LogRetentionDays value: {0}", sLogFileRetentionDays));
                }                
            }
        }

        /// <summary>
        /// Marks expected config problems: the static constructor writes only its message as a
        /// warning, while any other exception is logged with the exception itself.
        /// </summary>
        class LogSettingsException : Exception
        {
            internal LogSettingsException(string message) : base(message)
            {
            }

            internal LogSettingsException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// Logging Event IDS
        /// </summary>
        public const int EVENT_ID_TYPE_SCOPE_NOT_SET = 10000;
        /// <summary>
        /// Type ids are multiples of 10000 passed to the constructor as scopeId. The event ids
        /// below stay under 10000 and the type ids under 1000000, so FormatEventId can add them and
        /// the severity offset without their digits overlapping.
        /// </summary>
        public const int EVENT_ID_TYPE_EXTERNAL_TRACE = 20000;
        public const int EVENT_ID_TYPE_IMMUTABLE_WCF_RUNTIME_BASE = 30000;
        public const int EVENT_ID_TYPE_IMMUTABLE_CLIENT_RUNTIME_AFTER_RECEIVE_REPLY_INSTRUMENTER = 40000;
        public const int EVENT_ID_TYPE_IMMUTABLE_CLIENT_RUNTIME_BEFORE_SEND_REQUEST_INSTRUMENTER = 50000;
        public const int EVENT_ID_TYPE_IMMUTABLE_DISPATCH_RUNTIME_AFTER_RECEIVE_REQUEST_CORE_INSTRUMENTER = 60000;
        public const int EVENT_ID_TYPE_IMMUTABLE_DISPATCH_RUNTIME_BEFORE_SEND_REPLY_CORE_INSTRUMENTER = 70000;
        public const int EVENT_ID_TYPE_HTTP_INSTRUMENTATION_MODULE = 80000;
        public const int EVENT_ID_TYPE_RUM = 90000;
        public const int EVENT_ID_TYPE_OBOE_MANAGED = 100000;
        public const int EVENT_ID_TYPE_OBOE_MANAGED_PROXY = 110000;
        public const int EVENT_ID_TYPE_XTRACECONTEXT = 120000;
        public const int EVENT_ID_TYPE_INSTRUMENTATION_IMPLEMENTATION_HANDLER = 130000;
        public const int EVENT_ID_TYPE_INSTRUMENTATION_BACKTRACE = 140000;
        public const int EVENT_ID_TYPE_INSTRUMENTATION_FEATURES = 150000;
        public const int EVENT_ID_TYPE_INSTRUMENTED_ASYNC_METHOD_BASE = 160000;
        public const int EVENT_ID_TYPE_INSTRUMENTED_METHOD_BASE = 170000;
        public const int EVENT_ID_TYPE_INSTRUMENTERS = 180000;
        public const int EVENT_ID_TYPE_INSTRUMENTATION_INVOKERS = 190000;
        public const int EVENT_ID_TYPE_TRACE_ATTRIBUTE_INSTRUMENTER = 200000;
        public const int EVENT_ID_TYPE_ACTIVATOR_ACTIVATE_INSTRUMENTER = 210000;
        public const int EVENT_ID_TYPE_SOLSARIX_TRACING_INSTRUMENTER = 220000;
        public const int EVENT_ID_TYPE_TASK_INSTRUMENTER = 230000;
        public const int EVENT_ID_TYPE_SERVICE_HOST_BASE_INSTRUMENTER = 240000;
        public const int EVENT_ID_TYPE_HTTP_APPLICATION_FACTORY_INSTRUMENTER = 250000;
        public const int EVENT_ID_TYPE_OBOE_MANAGED_SPAN = 260000;
        public const int EVENT_ID_TYPE_SERVICE_MAIN_ENTRY_INSTRUMENTER = 270000;
        public const int EVENT_ID_TYPE_MAIN_ENTRY_INSTRUMENTER = 280000;
        public const int EVENT_ID_TYPE_HTTP_CLIENT_HANDLER_INSTRUMENTER = 290000;
        public const int EVENT_ID_TYPE_INSTRUMENTATION_HELPERS = 300000;
        public const int EVENT_ID_TYPE_INSTRUMENTATION_RABBIT_MQ_SIMPLE_RPC_CALL_INSTRUMENTER = 310000;
        public const int EVENT_ID_TYPE_INSTRUMENTATION_RABBIT_MQ_INSTRUMENTER = 320000;
        public const int EVENT_ID_TYPE_ACTION_INVOKER_INSTRUMENTER = 330000;
        public const int EVENT_ID_TYPE_DISPATCH_OPERATION_RUNTIME_INVOKE_BEGIN_INSTRUMENTER = 340000;
        public const int EVENT_ID_TYPE_ASYNC_END_CALL_INSTRUMENTER_INSTRUMENTER = 350000;
        public const int EVENT_ID_TYPE_ASYNC_BEGIN_CALL_INSTRUMENTER_INSTRUMENTER = 360000;

        /// <summary>
        /// Event ids passed per call as eventId; adding the scope type id keeps the same event id
        /// distinct across scopes.
        /// </summary>
        public const int EVENT_ID_PROFILING_DISABLED = 10;
        public const int EVENT_ID_METHOD_TRACE = 20;
        public const int EVENT_ID_METHOD_CONTEXT_DEBUG = 21;
        public const int EVENT_ID_EXCEPTION_STACK_TRACE = 22;
        public const int EVENT_ID_NOT_TRACING_REQUEST = 30;
        public const int EVENT_ID_VALID_CONFIG_VALUE = 31;
        public const int EVENT_ID_RESETTING_TRACING_MODE = 32;
        public const int EVENT_ID_RESETTING_SAMPLE_RATE = 33;
        public const int EVENT_ID_SETTING_URL_TRACING_MODE_SAMPLE_RATE = 34;
        public const int EVENT_ID_AUTO_RUM_NON_HTTP_NOT_INJECTED = 35;
        public const int EVENT_ID_AUTO_RUM_DISABLED = 36;
        public const int EVENT_ID_AUTO_RUM_INJECTED = 37;
        public const int EVENT_ID_AUTO_RUM_NOT_INJECTED = 38;
        public const int EVENT_ID_AUTO_RUM_SAVING_PREVIOUS_CHUNK = 39;
        public const int EVENT_ID_AUTO_RUM_ERROR = 40;
        public const int EVENT_ID_AUTO_RUM_SETTING_CHANGED = 41;

        // OboeManaged
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_INIT = 101;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_INIT_ERROR = 102;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_ENTER = 103;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_ENTER_ERROR = 104;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_LEAVE_ERROR = 105;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_START_TRACE_ERROR = 106;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_END_TRACE = 107;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_END_TRACE_ERROR = 108;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_SET_CONTEXT_ERROR = 109;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_DESTROY_CONTEXT = 110;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_DESTROY_CONTEXT_ERROR = 111;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_SAMPLE_LAYER_ERROR = 112;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_CONTEXT_ERROR = 113;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_REPORT_INFO_ERROR = 114;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_REPORT_ERROR_ERROR = 115;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_SET_CONTEXT = 116;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_SET_TRACING_MODE = 117;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_SET_TRACING_MODE_ERROR = 118;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_SET_SAMPLE_RATE = 119;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_SET_SAMPLE_RATE_ERROR = 120;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_RABBITMQ_INIT = 121;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_IS_AUTO_RUM_ENABLED = 122;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_IS_AUTO_RUM_ENABLED_ERROR = 123;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_PROFILE_ENTER_ERROR = 124;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_PROFILE_LEAVE_ERROR = 125;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_UPDATE_LOG_FILE = 126;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_UPDATE_LOG_FILE_ERROR = 127;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_METRIC_REPORT_ERROR = 128;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_METRIC_REPORT = 129;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_SET_TRIGGER_TRACE_MODE = 130;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_SET_TRIGGER_TRACE_MODE_ERROR = 131;

        // Backtrace
        public const int EVENT_ID_BACKTRACE_REGISTERMETHOD = 160;
        public const int EVENT_ID_BACKTRACE_HIDE_INTERNALS = 161;

        // Helpers
        public const int EVENT_ID_PROPERTY_VALUE_REFLECTION_ERROR = 162;
        public const int EVENT_ID_SPAN_TRACE_ARGUMENTS_ERROR = 163;
        public const int EVENT_ID_PREREQUEST_HTTP_CONTEXT_ERROR = 164;
        public const int EVENT_ID_RESTORE_CONTEXT_ERROR = 165;
        public const int EVENT_ID_PERSIST_CONTEXT_ERROR = 166;
        public const int EVENT_ID_INVOKE_ACTION_CONTEXT_ERROR = 167;
        public const int EVENT_ID_CREATE_EVENT_ERROR = 168;
        public const int EVENT_ID_CREATE_EXIT_EVENT_ERROR = 169;
        public const int EVENT_ID_INVOKE_ERROR = 170;
        public const int EVENT_ID_CUSTOM_API_LOG = 171;

        // InstrumentedMethodBase
        public const int EVENT_ID_IS_TARGET_METHOD = 201;

        // TracingScope
        public const int EVENT_ID_FILTERING_SCOPE = 202;

        // Instrumenters
        public const int EVENT_ID_INSTRUMENTER_CREATE_INSTANCE = 210;
        public const int EVENT_ID_INSTRUMENTER_CREATE_INSTANCE_ERROR = 211;
        public const int EVENT_ID_INSTRUMENTER_GET_PROPERTY_ERROR = 212;

        // Backtraces
        public const int EVENT_ID_PROLOGUE = 230;
        public const int EVENT_ID_PROLOGUE_ERROR = 231;
        public const int EVENT_ID_PROLOGUE_NEW_REQUEST = 232;
        public const int EVENT_ID_BEFORE_PROLOGUE_ERROR = 233;
        public const int EVENT_ID_BEGIN_PROLOGUE = 234;
        public const int EVENT_ID_END_PROLOGUE = 235;
        public const int EVENT_ID_BEGIN_PROLOGUE_ERROR = 236;
        public const int EVENT_ID_CREATE_TRACE_DATA_ERROR = 237;
        public const int EVENT_ID_EPILOGUE = 250;
        public const int EVENT_ID_EPILOGUE_ERROR = 251;
        public const int EVENT_ID_AFTER_EPILOGUE_ERROR = 252;
        public const int EVENT_ID_END_EPILOGUE = 253;
        public const int EVENT_ID_BEGIN_EPILOGUE = 254;

        // TracingConfig
        public const int EVENT_ID_ASSEMBLY_LOAD_ERROR = 301;
        public const int EVENT_ID_LAYER_NAME_REQUIRED = 302;
        public const int EVENT_ID_COR_PROFILING_ENABLED_REGISTRY_ERROR = 303;
        public const int EVENT_ID_COR_PROFILER_ERROR = 304;
        public const int EVENT_ID_APPEND_HEADERS_ERROR = 305;

        // OboeManaged
        public const int EVENT_ID_CLIENT_ID_INVALID = 306;
        public const int EVENT_ID_TRACE_ID_REQUIRED = 307;
        public const int EVENT_ID_EDGE_ID_REQUIRED = 308;
        public const int EVENT_ID_CONNECTION_STRING_INVALID = 309;

        // XTraceContext
        public const int EVENT_ID_XTRACECONTEXT_BUILD_UP = 310;
        public const int EVENT_ID_EXTRACT_CONTEXT_ID_ERROR = 311;
        public const int EVENT_ID_EXCEPTION_REQUIRED = 312;

        //OboeManagedSanitizer
        public const int EVENT_ID_CREATE_SANITIZER_ERROR = 313;

        // OboeManaged
        public const int EVENT_ID_SOLSARIX_HOME_REQUIRED = 314;
        public const int EVENT_ID_ACCESS_KEY_REQUIRED = 315;
        public const int EVENT_ID_XTRACECONTEXT_UNEXPECTED_ERROR = 316;

        // OboeManaged
        public const int EVENT_ID_METRIC_NAME_REQUIRED = 317;

        // ValvaVio.Trace.Config
        public const int EVENT_ID_CONFIG_FILE_NOT_FOUND = 350;
        public const int EVENT_ID_CONFIG_FILE_ERROR = 351;
        public const int EVENT_ID_TRACE_MODE_INVALID = 352;
        public const int EVENT_ID_TRACE_MODE_NOT_SET = 353;
        public const int EVENT_ID_SAMPLE_RATE_INVALID = 354;
        public const int EVENT_ID_SQL_SANITIZATION_MODE_INVALID = 355;
        public const int EVENT_ID_SAMPLE_URL_RATE_INVALID = 356;
        public const int EVENT_ID_TPL_TRACING_ENABLED_INVALID = 357;
        public const int EVENT_ID_NOT_INSRUMENTING_MVC_VERSION_4 = 358;
        public const int EVENT_ID_INSERT_LOG_TRACEID_INTO_LOGS_INVALID = 359;
        public const int EVENT_ID_ADD_ATTRIBUTE_LOG_TRACEID_INVALID = 360;
        public const int EVENT_ID_LOGGED_TRACE_ID_INVALID = 361;

        // OboeManagedMetricReporter

        public const int EVENT_ID_METRIC_TIMING_ERROR = 370;

        #region Base Logging Functions
        /// <summary>
        /// Creates a new TracingScope.
        /// </summary>
        /// <param name="scopeName">scope used in logging</param>
        /// <param name="scopeId">integer value ID for a the new logging scope.</param>
        [System.Security.SecuritySafeCritical]
        public TracingScope(string scopeName, int scopeId)
        {
            // The scope fields are set first so the instance works either way. The logger may
            // still be null here when logging is off or failed to build, which the
            // null-conditional call handles.
            try
            {
                _tracingScope = scopeName;
                _scopeTypeId = scopeId;
                _logger?.LogDebug("{0} TracingScope (Initialization): LogLevel={1}", _tracingScope, _tracingLevel);
            }
            catch (Exception)
            {
                // If this fails, don't do anything
            }
        }

        /// <summary>
        /// Logs an entry to the Log file based on the tracing configuration
        /// </summary>
        /// <param name="severity">Severity of the trace and used to filter logging</param>
        /// <param name="eventId">Integer value of the injtialized <see cref="TracingScope"/></param>
        /// <param name="message">the log message</param>
        /// <param name="scope">Base32Encoded Scope</param>
        /// <param name="scopeId">ScopeTypeId</param>
        [System.Security.SecuritySafeCritical]
        void Trace(LogLevel severity, int eventId, string message, string scope, int scopeId)
        {
            // Returns early when no logger was built, so callers never need to check whether
            // logging is on.
            if (_logger == null)
            {
                return;
            }
            // Checked again here because the public Trace overload reaches this method without the
            // TraceFormat pre-check.
            if (severity <= _tracingLevel)
            {
                try
                {
                    // Example: Error in scope 100000 with event 102 gives 102 + 100000 + 7000000 =
                    // 7100102.
                    int eventIdActual = FormatEventId(severity, scopeId, eventId);
                    // The entry is thread id, comma, trace id immediately followed by the scope
                    // name, comma, then the message. The trace id comes from the shared
                    // OboeManaged instance, and any exception while reading it is swallowed below
                    // and the entry is dropped.
                    message = string.Format("{0},{1}{2},{3}", Environment.CurrentManagedThreadId.ToString(), ((OboeManaged)AbstractOboeManaged.Instance).CurrentManagedTraceId(), scope, message);
                    // The formatter returns the state string unchanged, so braces inside message
                    // are written literally and not treated as a template.
                    _logger.Log(GetFrameworkLogLevel(severity), eventIdActual, message, null, ((string tState, Exception exception) => { return tState != null ? tState.ToString() : string.Empty; }));
                    // The purger is checked after every written entry, and exceptions from it are
                    // swallowed with the rest.
                    _purger?.Check();
                }
                catch (Exception)
                {
                    // If this fails, don't do anything
                }
            }
        }

        /// <summary>
        /// Logs a TraceEvent for a specified message.
        /// </summary>
        /// <param name="severity">Severity of the trace and used to filter logging</param>
        /// <param name="messageFormat">the log message</param>
        /// <param name="arg0">argument to log</param>
        [System.Security.SecuritySafeCritical]
        public void TraceFormat(LogLevel severity, int eventId, string messageFormat, object arg0)
        {
            // Checking severity before string.Format skips the formatting cost for dropped
            // messages. string.Format runs outside Trace's try, so a malformed format string or
            // too few arguments throws to the caller.
            if (severity <= _tracingLevel)
            {
                Trace(severity, eventId, string.Format(messageFormat, arg0), _tracingScope, _scopeTypeId);
            }
        }

        /// <summary>
        /// Logs a TraceEvent for a specified message.
        /// </summary>
        /// <param name="severity">Severity of the trace and used to filter logging</param>
        /// <param name="messageFormat">the log message</param>
        /// <param name="arg0">argument to log</param>
        /// <param name="arg1">argument to log</param>
        [System.Security.SecuritySafeCritical]
        public void TraceFormat(LogLevel severity, int eventId, string messageFormat, object arg0, object arg1)
        {
            // Same pre-check and formatting as the one-argument overload, with two arguments.
            if (severity <= _tracingLevel)
            {
                Trace(severity, eventId, string.Format(messageFormat, arg0, arg1), _tracingScope, _scopeTypeId);
            }
        }

        /// <summary>
        /// Logs a TraceEvent for a specified message.
        /// </summary>
        /// <param name="severity">Severity of the trace and used to filter logging</param>
        /// <param name="messageFormat">the log message</param>
        /// <param name="arg0">argument to log</param>
        /// <param name="arg1">argument to log</param>
        /// <param name="arg2">argument to log</param>
        [System.Security.SecuritySafeCritical]
        public void TraceFormat(LogLevel severity, int eventId, string messageFormat, object arg0, object arg1, object arg2)
        {
            // Same pre-check and formatting as the one-argument overload, with three arguments.
            if (severity <= _tracingLevel)
            {
                Trace(severity, eventId, string.Format(messageFormat, arg0, arg1, arg2), _tracingScope, _scopeTypeId);
            }
        }

        /// <summary>
        /// Logs a TraceEvent for a specified message.
        /// </summary>
        /// <param name="severity">Severity of the trace and used to filter logging</param>
        /// <param name="messageFormat">the log message</param>
        /// <param name="args">the arguments passed to the format</param>
        [System.Security.SecuritySafeCritical]
        public void TraceFormat(LogLevel severity, int eventId, string messageFormat, params object[] args)
        {
            // Passing a null array explicitly makes string.Format throw ArgumentNullException to
            // the caller.
            if (severity <= _tracingLevel)
            {
                Trace(severity, eventId, string.Format(messageFormat, args), _tracingScope, _scopeTypeId);
            }
        }

        /// <summary>
        /// Logs a TraceEvent for a specified message.
        /// </summary>
        /// <param name="severity">Severity of the trace and used to filter logging</param>
        /// <param name="message">the log message</param>
        [System.Security.SecuritySafeCritical]
        public void Trace(LogLevel severity, int eventId, string message)
        {
            // Writes message as given with no formatting step; the severity filter is applied
            // inside Trace.
            Trace(severity, eventId, message, _tracingScope, _scopeTypeId);
        }
        #endregion

        /// <summary>
        /// This will combine the various codes to get a unique ID for logged events.
        /// </summary>
        /// <param name="severity">Logging severity which provides a leading number to the event</param>
        /// <param name="scopeTypeId"><see cref="TracingScope"/> Event ID</param>
        private static int FormatEventId(LogLevel severity, int scopeTypeId, int eventId)
        {
            // Offsets by severity are Fatal 9000000, Error 7000000, Warning 5000000, Info 4000000,
            // Debug 3000000 and Trace 2000000, while None or an undefined value adds nothing.
            // Example: Debug in scope 170000 with event 201 gives 3170201.
            try
            {
                switch (severity)
                {
                    case LogLevel.Fatal:
                        return eventId + scopeTypeId + 9000000;
                    case LogLevel.Error:
                        return eventId + scopeTypeId + 7000000;
                    case LogLevel.Warning:
                        return eventId + scopeTypeId + 5000000;
                    case LogLevel.Info:
                        return eventId + scopeTypeId + 4000000;
                    case LogLevel.Debug:
                        return eventId + scopeTypeId + 3000000;
                    case LogLevel.Trace:
                        return eventId + scopeTypeId + 2000000;
                    default:
                        return eventId + scopeTypeId;
                }
            }
            catch (Exception)
            {
                // If this fails, return just the eventID passed in.
                _logger?.LogError("Event ID is invalid: {0}", eventId);
                return eventId;
            }
        }

        /// <summary>
        /// ASP.NET Core provides an abstraction for logging with Microsoft.Extensions.Logging that includes the following logging levels, 
        /// in order of increasing severity. For more information on log levels, see Log level. Different levels on TraceLevel
        /// </summary>
        /// <param name="errorLevel">internal TraceLevel</param>
        /// <returns>MS Abstraction to LogLevel</returns>
        private static Microsoft.Extensions.Logging.LogLevel GetFrameworkLogLevel(LogLevel errorLevel)
        {
            // Maps each agent severity onto the Microsoft.Extensions.Logging level of the same
            // name, with Fatal becoming Critical. A value outside the enum, such as a cast 5, maps
            // to Debug.
            switch (errorLevel)
            {
                case LogLevel.Fatal:
                    return Microsoft.Extensions.Logging.LogLevel.Critical;
                case LogLevel.Error:
                    return Microsoft.Extensions.Logging.LogLevel.Error;
                case LogLevel.Warning:
                    return Microsoft.Extensions.Logging.LogLevel.Warning;
                case LogLevel.Info:
                    return Microsoft.Extensions.Logging.LogLevel.Information;
                case LogLevel.Debug:
                    return Microsoft.Extensions.Logging.LogLevel.Debug;
                case LogLevel.Trace:
                    return Microsoft.Extensions.Logging.LogLevel.Trace;
                case LogLevel.None:
                    return Microsoft.Extensions.Logging.LogLevel.None;               
                default:
                    return Microsoft.Extensions.Logging.LogLevel.Debug;
            }
        }
    }
}
