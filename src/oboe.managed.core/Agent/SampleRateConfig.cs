/*
 * Holds a tracing mode and a sample rate, which stays -1 until assigned.
 */
using ValvaVio.Instrumentation;

namespace ValvaVio.Agent
{
    public class SampleRateConfig
    {
        TracingModes _tracingMode;
        public TracingModes TracingMode { get { return _tracingMode; } set { _tracingMode = value; } }
        int _sampleRate = -1;
        public int SampleRate { get { return _sampleRate; } set { _sampleRate = value; } }
    }
}
