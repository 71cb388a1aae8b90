using System;
using System.Linq;
using NAudio.Midi;
using Xunit;

namespace MidiMedleyMaker.Tests
{
    public class TimingTests
    {
        // 480 ticks a quarter: 500000 us from tick 0 on track 0, 1000000 us from tick 1920 on
        // track 1, and a note there that ends at tick 3840.
        private static MidiFile TwoTempoSong() => TestMidi.Build(480,
            new MidiEvent[] { new TempoEvent(500000, 0) },
            new MidiEvent[] { new TempoEvent(1000000, 1920) }.Concat(TestMidi.Note(0, 60, 3840)));

        [Fact]
        public void TrackDataTimesTheSongAtItsFirstTempo()
        {
            var track = new MidiTrackData(TwoTempoSong());

            Assert.Equal(3840, track.TotalTicks);
            Assert.Equal(3840, track.EndTick);
            Assert.Equal(500000, track.TempoMicrosecondsPerQuarterNote);
            Assert.Equal(TimeSpan.FromSeconds(4), track.Duration);
            Assert.Equal(1.0, track.GetTimeInSeconds(960), 9);
            Assert.Equal(960, track.GetTickFromSeconds(1.0));
        }

        [Fact]
        public void CalculatorFollowsEveryTempoChange()
        {
            var file = TwoTempoSong();

            Assert.Equal(6.0, MidiDurationCalculator.CalculateDuration(file), 9);
            Assert.Equal(3.0, MidiDurationCalculator.CalculateSegmentDuration(file, 960, 2880), 9);
            Assert.Equal(500000, MidiDurationCalculator.GetTempoAtTick(file, 1919));
            Assert.Equal(1000000, MidiDurationCalculator.GetTempoAtTick(file, 1920));
            Assert.Equal("00:06", MidiDurationCalculator.FormatTicks(file, 3840));
            // The first tempo (500000 on track 0) is the one used, not track 1's.
            Assert.Equal(960, MidiDurationCalculator.SecondsToTicks(file, 1.0));
            // Before a song's first tempo change, 120 BPM holds: 2 s, then 4 s at half speed.
            Assert.Equal(6.0, MidiDurationCalculator.CalculateDuration(TestMidi.Build(480,
                new MidiEvent[] { new TempoEvent(1000000, 1920) }.Concat(TestMidi.Note(0, 60, 3840)))), 9);
            Assert.Equal(0.0, MidiDurationCalculator.CalculateDuration(null));
            Assert.Equal(0.0, MidiDurationCalculator.CalculateSegmentDuration(file, 100, 100));
        }
    }
}
