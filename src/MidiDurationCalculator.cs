/*
 * Converts between MIDI ticks and seconds and formats the result as minutes and seconds.
 * CalculateSegmentDuration does the core work: it merges the tempo events of all tracks into one
 * sorted map and sums each span between changes. CalculateDuration, TicksToSeconds and FormatTicks
 * all go through it. SecondsToTicks uses a single tempo instead, and GetTempoAtTick does its own
 * lookup. Without tempo data, 500000 microseconds per quarter note is assumed.
 */
using System.Collections.Generic;
using System.Linq;
using NAudio.Midi;

namespace MidiMedleyMaker
{
    public static class MidiDurationCalculator
    {
        public static double CalculateDuration(MidiFile midiFile)
        {
            if (midiFile == null) return 0.0;

            // The end is the latest event time in any track.
            long maxTick = midiFile.Events.Max(t => t.Max(e => e.AbsoluteTime));
            return CalculateSegmentDuration(midiFile, 0, maxTick);
        }

        public static double CalculateSegmentDuration(MidiFile midiFile, long startTick, long endTick)
        {
            if (midiFile == null || endTick <= startTick) return 0.0;

            int ticksPerQuarterNote = midiFile.DeltaTicksPerQuarterNote;
            // A non-positive division falls back to 480 ticks per quarter note, as in
            // SecondsToTicks.
            if (ticksPerQuarterNote <= 0) ticksPerQuarterNote = 480;

            var tempoEvents = new List<(long tick, double microsecondsPerQuarterNote)>();

            foreach (var track in midiFile.Events)
            {
                foreach (var midiEvent in track)
                {
                    if (midiEvent is TempoEvent te)
                    {
                        tempoEvents.Add((midiEvent.AbsoluteTime, te.MicrosecondsPerQuarterNote));
                    }
                }
            }

            // The sort is stable, so tempo events on the same tick keep their track order, and the
            // later one ends up in force.
            tempoEvents = tempoEvents.OrderBy(t => t.tick).ToList();

            if (tempoEvents.Count == 0 || tempoEvents[0].tick > 0)
            {
                // Until the first tempo event, and with none, the default is 500000 us per quarter
                // (120 BPM).
                tempoEvents.Insert(0, (0, 500000));
            }

            double totalSeconds = 0.0;
            long currentTick = startTick;
            double currentTempoUsPerQn = tempoEvents[0].microsecondsPerQuarterNote;

            // Picks the tempo in force at startTick, which is the last change at or before it.
            for (int i = 0; i < tempoEvents.Count; i++)
            {
                if (tempoEvents[i].tick <= startTick)
                {
                    currentTempoUsPerQn = tempoEvents[i].microsecondsPerQuarterNote;
                }
                else
                {
                    break;
                }
            }

            foreach (var tempoEvent in tempoEvents)
            {
                if (tempoEvent.tick <= startTick) continue;
                // Changes at or after endTick cannot affect the span. Each span costs ticks ×
                // microseconds per quarter / (ticks per quarter × 10^6). At 480 ticks per quarter
                // with 500000 at 0, the span from 0 to 960 with a change to 250000 at 480 gives
                // 0.5 + 0.25 = 0.75 seconds.
                if (tempoEvent.tick >= endTick) break;

                long deltaTicks = tempoEvent.tick - currentTick;
                double deltaSeconds = (deltaTicks * currentTempoUsPerQn) / (ticksPerQuarterNote * 1000000.0);
                totalSeconds += deltaSeconds;

                currentTick = tempoEvent.tick;
                currentTempoUsPerQn = tempoEvent.microsecondsPerQuarterNote;
            }

            // Closes the span from the last change, or from startTick, up to endTick.
            long finalDeltaTicks = endTick - currentTick;
            double finalDeltaSeconds = (finalDeltaTicks * currentTempoUsPerQn) / (ticksPerQuarterNote * 1000000.0);
            totalSeconds += finalDeltaSeconds;

            return totalSeconds;
        }

        public static double TicksToSeconds(MidiFile midiFile, long ticks)
        {
            return CalculateSegmentDuration(midiFile, 0, ticks);
        }

        public static long SecondsToTicks(MidiFile midiFile, double seconds)
        {
            if (midiFile == null || seconds <= 0) return 0;

            int ticksPerQuarterNote = midiFile.DeltaTicksPerQuarterNote;
            if (ticksPerQuarterNote <= 0) ticksPerQuarterNote = 480;

            // Only the first TempoEvent of the first track that has one is used, and later changes
            // are ignored. At 480 ticks per quarter and 500000 that is 960 ticks per second, so
            // 2.5 seconds gives 2400.
            double firstTempo = 500000;
            bool tempoFound = false;
            foreach (var track in midiFile.Events)
            {
                foreach (var e in track)
                {
                    if (e is TempoEvent te)
                    {
                        firstTempo = te.MicrosecondsPerQuarterNote;
                        tempoFound = true;
                        break;
                    }
                }
                // Stops once a track has yielded a tempo, whatever its value.
                if (tempoFound) break;
            }

            double ticksPerSecond = (ticksPerQuarterNote * 1000000.0) / firstTempo;
            // The cast truncates toward zero.
            return (long)(seconds * ticksPerSecond);
        }

        public static double GetTempoAtTick(MidiFile midiFile, long tick)
        {
            double currentTempo = 500000;
            // Tracks are scanned one after another, so the latest change before the tick wins
            // by its own tick, not by its track's place.
            long currentTempoTick = -1;

            foreach (var track in midiFile.Events)
            {
                foreach (var e in track)
                {
                    // Relies on each track's events ascending in time, leaving a track at its
                    // first event past the tick. Because of >=, a change on the same tick in a
                    // later track replaces an earlier one.
                    if (e.AbsoluteTime > tick) break;
                    if (e is TempoEvent te && e.AbsoluteTime >= currentTempoTick)
                    {
                        currentTempo = te.MicrosecondsPerQuarterNote;
                        currentTempoTick = e.AbsoluteTime;
                    }
                }
            }

            return currentTempo;
        }

        public static string FormatDuration(double seconds)
        {
            // Both parts are truncated and padded to at least two digits, so 125.9 gives "02:05"
            // and 6000 gives "100:00".
            int minutes = (int)(seconds / 60);
            int secs = (int)(seconds % 60);
            return $"{minutes:D2}:{secs:D2}";
        }

        public static string FormatTicks(MidiFile midiFile, long ticks)
        {
            double seconds = TicksToSeconds(midiFile, ticks);
            return FormatDuration(seconds);
        }
    }
}
