/*
 * Holds per-channel limits and settings, a trigger mapping and a profile number as value types
 * whose internal setters make them read-only outside this assembly. A device configuration groups
 * three channel settings with one trigger mapping and starts zeroed.
 */
namespace RaldeRia
{
    public struct ChannelLimits
    {
        //Must be a valid channel
        public DCS_100.Channel Channel { get; internal set; }

        public ushort MaxCurrent { get; internal set; }

        public double MaxTriggerFrequency { get; internal set; }

        //In microseconds
        public uint MinOffTime { get; internal set; }
    }

    public struct ChannelConfig
    {
				public int OutputCurrent { get; internal set; }
				public DCS_100.Mode OperatingMode { get; internal set; }
				public DCS_100.Trigger TriggerEdge { get; internal set; }
				//Must be a valid input channel!
				public DCS_100.Channel TriggerInput { get; internal set; }

				//In microseconds
				public uint PulseDelayMicros { get; internal set; }

				//In microseconds
				public uint PulseWidthMicros { get; internal set; }

				public int ContinuousMaximum { get; internal set; }
				public int StrobeMaximum { get; internal set; }
				public double MaxStrobeFrequency { get; internal set; }
                public int MinimumCurrent { get; internal set; }
    }

		public struct TriggerMapping
		{
				public DCS_100.MappedTriggerInput Input { get; internal set; }
				public DCS_100.Trigger Edge { get; internal set; }
		}

		public class DCS100_DeviceConfiguration
		{
				/// <summary>
				/// These are struct fields, so reading Channel1 into a variable yields a copy;
				/// changes to that copy do not reach this object.
				/// </summary>
				public ChannelConfig Channel1, Channel2, Channel3;
				public TriggerMapping TriggerMap;
				public int ProfileNumber;

				/// <summary>
				/// Internal, so only this assembly creates configurations; every field starts at
				/// its default, with ProfileNumber zero.
				/// </summary>
				internal DCS100_DeviceConfiguration()
				{
						Channel1 = default(ChannelConfig);
						Channel2 = default(ChannelConfig);
						Channel3 = default(ChannelConfig);
						ProfileNumber = 0;
						TriggerMap = default(TriggerMapping);
				}
		}
}
