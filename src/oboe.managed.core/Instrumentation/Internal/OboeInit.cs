/*
 * Reads agent.config into a case-insensitive settings dictionary, a list of transaction rules and
 * a list of url sample-rate regexes, and installs all three at the end of each load. The typed
 * properties parse their setting again on each read and fall back to a default when it is missing,
 * unparsable or out of range, so a reload changes them at once. Init runs once per process: it
 * loads the settings, finds a service key, starts the native instance, applies the configured
 * tracing mode, sample rate and trigger trace mode, and only then leaves NoOperationMode. The
 * Check methods let the sampling decision find the first matching transaction-name, url or
 * extension rule, or url sample rate, in file order, and give the global settings when none
 * matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using ValvaVio.Agent;

namespace ValvaVio.Instrumentation.Internal
{
    /// <summary>
    /// The agent's settings, read from agent.config in the home folder, and its start.
    /// </summary>
    public static class OboeInit
    {
        /// <summary>
        /// Names the folder holding agent.config; without it the folder of this assembly is used.
        /// </summary>
        private const string HOME_VARIABLE = "VALVAVIO_HOME_APM_DOTNET";
        /// <summary>
        /// Takes precedence over the ServiceKey setting in agent.config.
        /// </summary>
        private const string SERVICE_KEY_VARIABLE = "VALVAVIO_SERVICE_KEY";

        /// <summary>
        /// Guards both loading and Init; Init calls LoadSettings while holding it, which works
        /// because a C# lock can be re-entered by the thread that holds it.
        /// </summary>
        private static readonly object _lock = new object();
        private static TracingScope _scope;
        /// <summary>
        /// Once set, LoadSettings returns at once until ResetSettingsLoaded clears it or
        /// forceReload is passed.
        /// </summary>
        private static bool _settingsLoaded;
        /// <summary>
        /// Set before any step of Init can fail, so a failed start is not retried; later calls then
        /// return false because NoOperationMode stays true.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Transaction rules with an applicationPool attribute only match when it equals this
        /// value; Init reloads with the stored value.
        /// </summary>
        private static string _applicationPool = string.Empty;
        /// <summary>
        /// Replaced whole by each load, never changed in place.
        /// </summary>
        private static Dictionary<string, string> _settings = new Dictionary<string, string>();
        private static List<TransactionConfig> _transactionConfigs = new List<TransactionConfig>();
        private static List<KeyValuePair<Regex, SampleRateConfig>> _sampleRateConfigs = new List<KeyValuePair<Regex, SampleRateConfig>>();

        /// <summary>
        /// Path of agent.config: in VALVAVIO_HOME_APM_DOTNET, else beside this assembly.
        /// </summary>
        public static string ValvaVioConfig
        {
            get
            {
                string home = Environment.GetEnvironmentVariable(HOME_VARIABLE);
                if (string.IsNullOrEmpty(home))
                {
                    // Used when the variable is unset or empty.
                    home = Path.GetDirectoryName(typeof(OboeInit).Assembly.Location);
                }
                return Path.Combine(home, "agent.config");
            }
        }

        /// <summary>
        /// True until Init has started the agent.
        /// </summary>
        public static bool NoOperationMode { get; private set; } = true;

        /// <summary>
        /// NotSet means the file does not set it, and Init then leaves the native default alone.
        /// </summary>
        public static TracingModes ConfigTracingMode => GetEnum("TracingMode", TracingModes.NotSet);
        /// <summary>
        /// Out of 1,000,000; -1 when not set.
        /// </summary>
        public static int ConfigSampleRate => GetInt("SampleRate", AbstractOboeManaged.OBOE_SETTINGS_UNSET, 0, 1000000);
        public static TriggerTraceModes ConfigTriggerTraceMode => GetEnum("TriggerTraceMode", TriggerTraceModes.NotSet);
        /// <summary>
        /// With NoTiming, ApplyRule reports metric timing as off for names and urls that no rule
        /// matches.
        /// </summary>
        public static MetricTiming MetricTimingConfig => GetEnum("MetricTiming", MetricTiming.Duration);
        public static bool AddTaskId => GetBool("AddTaskId", false);
        /// <summary>
        /// Boolean settings go through bool.TryParse, so only "true" or "false" in any case are
        /// recognized; "1" or "yes" give the default.
        /// </summary>
        public static bool IsAsyncLocalContextEnabled => GetBool("AsyncLocalContextEnabled", true);
        public static bool IncludeQueryString => GetBool("IncludeQueryString", true);
        public static bool PrependDomain => GetBool("PrependDomain", false);
        public static bool ErrorMetricsIncludeApplicationErrorHandled => GetBool("ErrorMetricsIncludeApplicationErrorHandled", false);
        public static bool ValvaVioHttpModuleEnabled => GetBool("ValvaVioHttpModuleEnabled", true);
        /// <summary>
        /// True unless the file says false.
        /// </summary>
        public static bool ProfilingEnabled => GetBool("ProfilingEnabled", true);

        /// <summary>
        /// Called by the SDK when it has loaded this assembly.
        /// </summary>
        public static void Initialize()
        {
            // Loads with an empty application pool, so only rules without an applicationPool
            // attribute can match until a later load passes a pool.
            LoadSettings(Scope, false, string.Empty);
        }

        /// <summary>
        /// Reads agent.config once, or again when forceReload is set. Transaction rules limited to
        /// an application pool apply only when it is the given one.
        /// </summary>
        public static void LoadSettings(TracingScope scope, bool forceReload, string applicationPool)
        {
            lock (_lock)
            {
                if (_settingsLoaded && !forceReload)
                {
                    return;
                }

                // Keys ignore case, so "SampleRate" and "samplerate" are one setting, and the
                // later one in the file wins.
                var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var transactionConfigs = new List<TransactionConfig>();
                var sampleRateConfigs = new List<KeyValuePair<Regex, SampleRateConfig>>();
                // The path is resolved on every load, so a changed home variable takes effect on
                // the next reload.
                string path = ValvaVioConfig;
                try
                {
                    var appSettings = new List<Dictionary<string, string>>();
                    var transactions = new List<Dictionary<string, string>>();
                    var urlSampleRates = new List<Dictionary<string, string>>();
                    using (XmlReader reader = XmlReader.Create(path))
                    {
                        // Every node is handed to each section reader along with the section and
                        // element names whose attributes it collects.
                        while (reader.Read())
                        {
                            ConfigFileSection.LoadSettingsElement(reader, "appSettings", "add", appSettings);
                            ConfigFileSection.LoadSettingsElement(reader, "transactionSettings", "transaction", transactions);
                            ConfigFileSection.LoadSettingsElement(reader, "urlSampleRates", "urlSampleRate", urlSampleRates);
                        }
                    }

                    foreach (var setting in appSettings)
                    {
                        // An add element without a key or a value is skipped.
                        if (setting.TryGetValue("key", out string key) && setting.TryGetValue("value", out string value))
                        {
                            settings[key] = value;
                        }
                    }
                    foreach (var attributes in transactions)
                    {
                        transactionConfigs.Add(CreateTransactionConfig(attributes));
                    }
                    foreach (var attributes in urlSampleRates)
                    {
                        // A url sample rate without tracingMode traces; a missing sampleRate, or
                        // one outside 0 to 1,000,000, becomes unset (-1).
                        var config = new SampleRateConfig
                        {
                            TracingMode = ParseEnum(Attribute(attributes, "tracingMode"), TracingModes.Enabled),
                            SampleRate = ParseInt(Attribute(attributes, "sampleRate"), AbstractOboeManaged.OBOE_SETTINGS_UNSET, 0, 1000000)
                        };
                        // Kept in file order, because CheckUrlSampleRate takes the first match.
                        sampleRateConfigs.Add(new KeyValuePair<Regex, SampleRateConfig>(new Regex(Attribute(attributes, "regex")), config));
                    }
                }
                catch (Exception ex)
                {
                    // The error is only logged: whatever was parsed before it is still installed
                    // below, and a missing file leaves empty settings, so every property returns
                    // its default.
                    scope.TraceFormat(TracingScope.LogLevel.Warning, TracingScope.EVENT_ID_CONFIG_FILE_ERROR, "OboeInit.LoadSettings(): Cannot read {0}: {1}", path, ex.Message);
                }

                // Installed after the try whether or not reading failed, and only at this point,
                // so the old settings stay in place while the file is read.
                _settings = settings;
                _transactionConfigs = transactionConfigs;
                _sampleRateConfigs = sampleRateConfigs;
                // A null pool is treated as empty, which matches only rules without an
                // applicationPool attribute.
                _applicationPool = applicationPool ?? string.Empty;
                _settingsLoaded = true;
                scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_CONFIG_FILE_NOT_FOUND, "OboeInit.LoadSettings(): {0} settings, {1} transaction rules, {2} url sample rates from {3}",
                    settings.Count, transactionConfigs.Count, sampleRateConfigs.Count, path);
            }
        }

        /// <summary>
        /// The current settings stay in use until the next LoadSettings call reads the file again.
        /// </summary>
        public static void ResetSettingsLoaded()
        {
            lock (_lock)
            {
                _settingsLoaded = false;
            }
        }

        /// <summary>
        /// Starts the agent once per process: loads the settings, validates the service key
        /// (VALVAVIO_SERVICE_KEY, else the ServiceKey setting), initializes the native library and
        /// applies the tracing mode, sample rate and trigger trace mode that are set.
        /// </summary>
        /// <returns>true when the agent runs</returns>
        public static bool Init(TracingScope scope, string layer)
        {
            lock (_lock)
            {
                // Later calls return the outcome of the first: true only if it started the agent.
                if (_initialized)
                {
                    return !NoOperationMode;
                }
                _initialized = true;

                // Reads the file only if nothing is loaded yet, keeping the application pool of
                // the last load.
                LoadSettings(scope, false, _applicationPool);

                string serviceKey = LoadEnvironmentVariable(SERVICE_KEY_VARIABLE);
                if (string.IsNullOrEmpty(serviceKey))
                {
                    // The setting is consulted only when the environment variable is unset or
                    // empty.
                    serviceKey = GetString("ServiceKey");
                }
                if (string.IsNullOrEmpty(serviceKey))
                {
                    scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_ACCESS_KEY_REQUIRED, "OboeInit.Init(): No service key: set VALVAVIO_SERVICE_KEY or the ServiceKey setting. The agent is not started.");
                    return false;
                }

                var oboe = AbstractOboeManaged.Instance;
                // The key goes by ref, so the validation can rewrite it before the native Init; if
                // either step fails, NoOperationMode stays true.
                if (!oboe.ValidateTransformServiceKey(ref serviceKey) ||
                    !oboe.Init(serviceKey, string.Empty, scope.BaseLogFilePath, AbstractOboeManaged.OBOE_SETTINGS_UNSET, layer, new string[0], string.Empty))
                {
                    scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_INIT_ERROR, "OboeInit.Init(): The agent could not be started for layer {0}.", layer);
                    return false;
                }

                // Only values the file sets are pushed to the native instance; unset ones keep its
                // own defaults.
                if (ConfigTracingMode != TracingModes.NotSet)
                {
                    oboe.SetTracingMode(ConfigTracingMode);
                }
                // A SampleRate of "250000" out of 1,000,000 samples 25%; "2000000" is out of
                // range, so it is unset and not applied.
                if (ConfigSampleRate != AbstractOboeManaged.OBOE_SETTINGS_UNSET)
                {
                    oboe.SetSampleRate(ConfigSampleRate);
                }
                if (ConfigTriggerTraceMode != TriggerTraceModes.NotSet)
                {
                    oboe.SetTriggerTraceMode(ConfigTriggerTraceMode);
                }

                // Cleared last, so the SDK leaves no-operation mode only after every step above
                // has succeeded.
                NoOperationMode = false;
                scope.TraceFormat(TracingScope.LogLevel.Info, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_INIT, "OboeInit.Init(): The agent is started for layer {0}.", layer);
                return true;
            }
        }

        public static string LoadEnvironmentVariable(string name)
        {
            // Returns an empty string, never null, for an unset variable.
            return Environment.GetEnvironmentVariable(name) ?? string.Empty;
        }

        /// <summary>
        /// The integer in the variable; the default when it is unset, not a number, or outside the
        /// bounds (an unset bound, -1, is no bound).
        /// </summary>
        public static int LoadEnvironmentVariableIntValue(TracingScope scope, string name, int defaultValue, int lowerBound, int upperBound)
        {
            // With bounds 0 and 100, "150" gives the default with a warning, an unset variable
            // gives it silently, and bounds of -1 accept any int.
            string value = LoadEnvironmentVariable(name);
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }
            if (!TryParseInt(value, lowerBound, upperBound, out int result))
            {
                scope.TraceFormat(TracingScope.LogLevel.Warning, 0, "OboeInit: invalid value {0} of {1}; using {2}.", value, name, defaultValue);
                return defaultValue;
            }
            return result;
        }

        /// <summary>
        /// Whether a transaction-name rule matches; it says whether metrics are reported.
        /// </summary>
        public static bool CheckTransactionSettingTransactionNameConfigs(TracingScope scope, string transactionName, out bool isMetricEnabled)
        {
            // Only the metrics flag is wanted here; the other results are discarded.
            return CheckTransactionSettingTransactionNameConfigs(scope, transactionName, out _, out _, out isMetricEnabled, out _);
        }

        public static bool CheckTransactionSettingTransactionNameConfigs(TracingScope scope, string transactionName, out bool doPerformanceMeasurements,
            out TracingModes configTracingMode, out bool metricTimingConfig, out int configSampleRate)
        {
            // The first TransactionName rule in file order whose regex matches wins; a rule
            // without a regex never matches a name.
            TransactionConfig rule = FindTransactionConfig(TransactionSettingType.TransactionName, config => config.RegexPatternMatch != null && config.RegexPatternMatch.IsMatch(transactionName));
            return ApplyRule(scope, rule, transactionName, out doPerformanceMeasurements, out configTracingMode, out metricTimingConfig, out configSampleRate);
        }

        /// <summary>
        /// Whether a url rule matches the url by its regex, or the file path (the url when there is
        /// none) by its extension list.
        /// </summary>
        public static bool CheckTransactionSettingUrlConfigs(TracingScope scope, string url, string filePath, out bool doPerformanceMeasurements,
            out TracingModes configTracingMode, out bool metricTimingConfig, out int configSampleRate)
        {
            // Without a file path the url is cut at the first "?" or "#", so
            // "/shop/list.aspx?page=2" gives the extension ".aspx" and not part of the query.
            string path = string.IsNullOrEmpty(filePath) ? url.Split('?', '#')[0] : filePath;
            // GetExtension keeps the leading dot, matching how CreateTransactionConfig stores the
            // extension list.
            string extension = Path.GetExtension(path);
            // The regex is tried against the whole url, query included; an extension match is
            // compared without regard to case.
            TransactionConfig rule = FindTransactionConfig(TransactionSettingType.Url, config =>
                (config.RegexPatternMatch != null && config.RegexPatternMatch.IsMatch(url)) ||
                (!string.IsNullOrEmpty(extension) && config.ExtensionList.Exists(e => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase))));
            return ApplyRule(scope, rule, url, out doPerformanceMeasurements, out configTracingMode, out metricTimingConfig, out configSampleRate);
        }

        /// <summary>
        /// Whether a url sample rate matches; it gives its own tracing mode and rate.
        /// </summary>
        public static bool CheckUrlSampleRate(TracingScope scope, string url, out bool doPerformanceMeasurements, out TracingModes configTracingMode, out int configSampleRate)
        {
            // The first matching regex in file order decides; the url is matched as given.
            foreach (var sampleRate in _sampleRateConfigs)
            {
                if (sampleRate.Key.IsMatch(url))
                {
                    scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_SAMPLE_URL_RATE_INVALID, "OboeInit.CheckUrlSampleRate(): {0} matches {1}", url, sampleRate.Key);
                    doPerformanceMeasurements = true;
                    configTracingMode = sampleRate.Value.TracingMode;
                    configSampleRate = sampleRate.Value.SampleRate;
                    return true;
                }
            }

            // No match gives the global tracing mode and sample rate, with no per-url
            // measurements.
            doPerformanceMeasurements = false;
            configTracingMode = ConfigTracingMode;
            configSampleRate = ConfigSampleRate;
            return false;
        }

        private static TransactionConfig FindTransactionConfig(TransactionSettingType type, Predicate<TransactionConfig> matches)
        {
            // A rule with an applicationPool only applies in that pool; one without applies in
            // every pool.
            return _transactionConfigs.Find(config => config.TransactionSettingType == type &&
                (string.IsNullOrEmpty(config.ApplicationPool) || config.ApplicationPool == _applicationPool) && matches(config));
        }

        private static bool ApplyRule(TracingScope scope, TransactionConfig rule, string name, out bool doPerformanceMeasurements,
            out TracingModes configTracingMode, out bool metricTimingConfig, out int configSampleRate)
        {
            if (rule == null)
            {
                doPerformanceMeasurements = false;
                configTracingMode = ConfigTracingMode;
                // Without a rule metric timing is on unless MetricTiming is NoTiming.
                metricTimingConfig = MetricTimingConfig != MetricTiming.NoTiming;
                configSampleRate = ConfigSampleRate;
                return false;
            }

            scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "OboeInit: a {0} rule matches {1}", rule.TransactionSettingType, name);
            doPerformanceMeasurements = true;
            // A matching rule decides tracing by its own flag, whatever the global tracing mode.
            configTracingMode = rule.Tracing ? TracingModes.Enabled : TracingModes.Disabled;
            metricTimingConfig = rule.MetricsEnabled;
            // A rule without its own sample rate inherits the global one.
            configSampleRate = rule.SampleRate != AbstractOboeManaged.OBOE_SETTINGS_UNSET ? rule.SampleRate : ConfigSampleRate;
            return true;
        }

        private static TransactionConfig CreateTransactionConfig(Dictionary<string, string> attributes)
        {
            var config = new TransactionConfig
            {
                TransactionSettingType = ParseEnum(Attribute(attributes, "type"), TransactionSettingType.NotSet),
                ApplicationPool = Attribute(attributes, "applicationPool") ?? string.Empty,
                Tracing = ParseBool(Attribute(attributes, "tracing"), true),
                MetricsEnabled = ParseBool(Attribute(attributes, "metricsEnabled"), true),
                SampleRate = ParseInt(Attribute(attributes, "sampleRate"), AbstractOboeManaged.OBOE_SETTINGS_UNSET, 0, 1000000)
            };
            string regex = Attribute(attributes, "regex");
            if (!string.IsNullOrEmpty(regex))
            {
                // A rule with neither a regex nor an extension list can never match.
                config.RegexPatternMatch = new Regex(regex);
            }
            string extensions = Attribute(attributes, "extensionList");
            if (!string.IsNullOrEmpty(extensions))
            {
                // "jpg, .png,,gif" gives ".jpg", ".png" and ".gif": empty entries drop out, spaces
                // are trimmed and the leading dot is optional.
                foreach (string extension in extensions.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    config.ExtensionList.Add("." + extension.Trim().TrimStart('.'));
                }
            }
            return config;
        }

        private static string Attribute(Dictionary<string, string> attributes, string name)
        {
            // A missing attribute is null, which every parser here turns into its default.
            return attributes.TryGetValue(name, out string value) ? value : null;
        }

        private static string GetString(string name)
        {
            return _settings.TryGetValue(name, out string value) ? value : null;
        }

        private static bool GetBool(string name, bool defaultValue) => ParseBool(GetString(name), defaultValue);

        private static int GetInt(string name, int defaultValue, int lowerBound, int upperBound) => ParseInt(GetString(name), defaultValue, lowerBound, upperBound);

        private static T GetEnum<T>(string name, T defaultValue) where T : struct => ParseEnum(GetString(name), defaultValue);

        private static bool ParseBool(string value, bool defaultValue)
        {
            return bool.TryParse(value, out bool result) ? result : defaultValue;
        }

        private static int ParseInt(string value, int defaultValue, int lowerBound, int upperBound)
        {
            return TryParseInt(value, lowerBound, upperBound, out int result) ? result : defaultValue;
        }

        /// <summary>
        /// An unset bound (-1) is no bound.
        /// </summary>
        private static bool TryParseInt(string value, int lowerBound, int upperBound, out int result)
        {
            // int.TryParse fails on null or text, so those give the default too; with bounds 0 and
            // 1,000,000, "-5" fails and "500" passes.
            return int.TryParse(value, out result) && (lowerBound == AbstractOboeManaged.OBOE_SETTINGS_UNSET || result >= lowerBound) &&
                (upperBound == AbstractOboeManaged.OBOE_SETTINGS_UNSET || result <= upperBound);
        }

        private static T ParseEnum<T>(string value, T defaultValue) where T : struct
        {
            // Parsing ignores case, and IsDefined rejects a number string such as "42" that
            // Enum.TryParse accepts but that names no member.
            return Enum.TryParse(value, true, out T result) && Enum.IsDefined(typeof(T), result) ? result : defaultValue;
        }

        private static TracingScope Scope
        {
            // Created on first use, for Initialize, which has no scope of its own to log with.
            get { return _scope ?? (_scope = new TracingScope(typeof(OboeInit).FullName, TracingScope.EVENT_ID_TYPE_OBOE_MANAGED)); }
        }
    }
}
