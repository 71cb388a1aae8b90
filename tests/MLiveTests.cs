using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NAudio.Midi;
using Xunit;

namespace MidiMedleyMaker.Tests
{
    public class MLiveTests
    {
        private const string Text = "hello big world";

        private static MidiEvent Line(long tick, int line, string text, byte model = 0x24) =>
            TestMidi.Sysex(tick, new byte[] { 0x00, 0x20, model, 0x00, (byte)line }.Concat(Encoding.ASCII.GetBytes(text)).ToArray());

        // Appends an event 60 ticks after the one before.
        private static void Send(List<MidiEvent> events, Func<long, MidiEvent> make) => events.Add(make((events.Count + 1) * 60L));

        private static void Reveal(List<MidiEvent> events, int controller, string text)
        {
            for (int value = 1; value <= text.Length; value++)
                Send(events, t => TestMidi.Cc(t, controller, value));
        }

        // Writes lines 4 and 5, starts a set with CC31 127 and reveals both lines, each after a 0,
        // or line 4 before the first 0 when line4First is set.
        private static void AddSet(List<MidiEvent> events, string line4, string line5, bool line4First)
        {
            Send(events, t => Line(t, 4, line4));
            Send(events, t => Line(t, 5, line5));
            Send(events, t => TestMidi.Cc(t, 31, 127));
            if (!line4First) Send(events, t => TestMidi.Cc(t, 31, 0));
            Reveal(events, 31, line4);
            Send(events, t => TestMidi.Cc(t, 31, 0));
            Reveal(events, 31, line5);
        }

        private static List<LyricEvent> Lyrics(List<MidiEvent> events) => new MidiTrackData(TestMidi.Build(480, events)).Lyrics;

        // Two sets and a closing 0.
        private static List<LyricEvent> TwoSets(bool line4FirstInSecondSet)
        {
            var events = new List<MidiEvent>();
            AddSet(events, Text, "second line here", false);
            AddSet(events, "third one now", "fourth and last", line4FirstInSecondSet);
            Send(events, t => TestMidi.Cc(t, 31, 0));
            return Lyrics(events);
        }

        [Fact]
        public void SetsAndLinesAreRevealedByTheLearnedController()
        {
            Assert.Equal("hello big world\nsecond line here\nthird one now\nfourth and last\n",
                string.Concat(TwoSets(false).Select(l => l.Text)));
        }

        [Fact]
        public void LineRevealedBeforeTheFirstZeroIsFlushedBeforeTheStep()
        {
            var texts = TwoSets(true).Select(l => l.Text).ToList();
            Assert.Equal(new[] { "third ", "one ", "now", "\n", "fourth ", "and ", "last", "\n" },
                texts.Skip(texts.IndexOf("third ")));
        }

        [Fact]
        public void OnlyValidLinesAndControllersReveal()
        {
            // Line 4, then the values 0..8 and 12 on a controller.
            List<MidiEvent> Track(MidiEvent line, int controller)
            {
                var events = new List<MidiEvent> { line };
                for (int value = 0; value <= 8; value++)
                    Send(events, t => TestMidi.Cc(t, controller, value));
                Send(events, t => TestMidi.Cc(t, controller, 12));
                return events;
            }

            // Eight good increments teach the controller, so the value 12 (tick 660) reveals up to
            // "wo", and the track's end adds that word and the line's unrevealed tail.
            var learned = Lyrics(Track(Line(60, 4, Text), 20));
            Assert.Equal(new[] { "hello ", "big ", "wo", "rld" }, learned.Select(l => l.Text));
            Assert.Equal(660, learned[0].AbsoluteTime);

            // Sustain (CC64) is never a timing controller.
            Assert.Empty(Lyrics(Track(Line(60, 4, Text), 64)));
            // Another header, or a line outside 4..7, is no lyric line.
            Assert.Empty(Lyrics(Track(Line(60, 4, Text, 0x25), 20)));
            Assert.Empty(Lyrics(Track(Line(60, 3, Text), 20)));
            // A track with Lyric events keeps only those.
            var karaoke = Track(Line(60, 4, Text), 20);
            karaoke.Add(TestMidi.Lyric(700, "la"));
            Assert.Equal(new[] { "la" }, Lyrics(karaoke).Select(l => l.Text));
        }
    }
}
