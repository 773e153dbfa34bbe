// Stand-in for the vendor's SMCommon telemetry client. The telemetry service can't be had, so
// nothing is tracked or sent.
using System;

namespace SMCommon
{
    public class Telemetry
    {
        public static Telemetry Active { get; } = new Telemetry();

        public void Flush()
        {
        }

        public void TrackException(Exception exception)
        {
        }
    }
}
