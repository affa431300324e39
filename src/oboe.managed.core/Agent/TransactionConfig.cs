/*
 * Plain data holders for one transaction setting: its type, application pool, tracing and metrics
 * switches, an extension list, two regular expressions, a list of regex group references and a
 * sample rate. The shown code only stores these values; nothing here runs the regexes or reads the
 * group references.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ValvaVio.Instrumentation;

namespace ValvaVio.Agent
{
    /// <summary>
    /// Refers to a regex group by name and by index; nothing here checks that either exists.
    /// </summary>
    public class GroupMatch
    {
        string _groupName;
        int _groupIndex;

        public string GroupName { get { return _groupName; } set { _groupName = value; } }
        public int GroupIndex { get { return _groupIndex; } set { _groupIndex = value; } }
    }

    public class TransactionConfig
    {
        /// <summary>
        /// Stays NotSet until a loader assigns a type.
        /// </summary>
        TransactionSettingType _transactionSettingType = TransactionSettingType.NotSet;
        public TransactionSettingType TransactionSettingType { get { return _transactionSettingType; } set { _transactionSettingType = value; } }
        string _applicationPool = string.Empty;
        public string ApplicationPool { get { return _applicationPool; } set { _applicationPool = value; } }
        bool _tracing = true;
        public bool Tracing { get { return _tracing; } set { _tracing = value; } }
        /// <summary>
        /// Starts empty rather than null, so callers can add entries at once unless the setter
        /// replaces it with null.
        /// </summary>
        List<string> _extensionList = new List<string>();
        public List<string> ExtensionList { get { return _extensionList; } set { _extensionList = value; } }
        Regex _regexGroupMatch;
        public Regex RegexGroupMatch { get { return _regexGroupMatch; } set { _regexGroupMatch = value; } }
        Regex _regexPatternMatch;
        public Regex RegexPatternMatch { get { return _regexPatternMatch; } set { _regexPatternMatch = value; } }
        List<GroupMatch> _transactionNameFormat = new List<GroupMatch>();
        public List<GroupMatch> TransactionNameFormat { get { return _transactionNameFormat; } set { _transactionNameFormat = value; } }
        bool _metricsEnabled = true;
        public bool MetricsEnabled { get { return _metricsEnabled; } set { _metricsEnabled = value; } }
        /// <summary>
        /// -1 is the value before any rate is set, as in SampleRateConfig.
        /// </summary>
        int _sampleRate = -1;
        public int SampleRate { get { return _sampleRate; } set { _sampleRate = value; } }
    }
}
