/*
 * Pairs a jump list automatic destination with a timestamp in an immutable holder, where both
 * values are set once in the constructor and only exposed through read-only properties.
 */
using System;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    public class AutomaticDestinationWithTimestamp
    {
        readonly AutomaticDestination automaticDestination;
        readonly DateTime timestamp;

        public AutomaticDestination AutomaticDestination { get { return automaticDestination; } }
        public DateTime Timestamp { get { return timestamp; } }

        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
        {
            this.automaticDestination = automaticDestination;
            this.timestamp = timestamp;
        }
    }
}
