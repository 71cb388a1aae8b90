/*
 * Checks that karaoke Lyric events come out in tick order, with break markers turned into
 * newlines, chord markers removed and plain text events used only where a track has no lyrics.
 */
using System.Linq;
using NAudio.Midi;
using Xunit;

namespace MidiMedleyMaker.Tests
{
    public class LyricsTests
    {
        [Fact]
        public void KaraokeLyricsComeInTickOrderWithChordsAndBreaksHandled()
        {
            // Track 0 has lyrics, so its text event at 150 is dropped, while track 1 has none and
            // its text event at 400 is kept.
            var file = TestMidi.Build(480,
                new[]
                {
                    TestMidi.Lyric(0, "\\Hel"),
                    TestMidi.Lyric(100, "lo "),
                    new TextEvent("left out", MetaEventType.TextEvent, 150),
                    TestMidi.Lyric(200, "%Am%world"),
                    TestMidi.Lyric(250, " "),
                    TestMidi.Lyric(300, "/second %G line")
                },
                new[] { new TextEvent("taken", MetaEventType.TextEvent, 400) });

            var lyrics = new MidiTrackData(file).Lyrics;

            // The lone " " lyric at tick 250 does not appear, and "%G " leaves a double space in
            // "second  line".
            Assert.Equal(new[] { "\n", "Hel", "lo ", "world", "\n", "second  line", "taken" }, lyrics.Select(l => l.Text));
            // A leading "\" or "/" becomes "\n" at the lyric's own tick, and its text moves one
            // tick later: 0 and 1, 300 and 301.
            Assert.Equal(new long[] { 0, 1, 100, 200, 300, 301, 400 }, lyrics.Select(l => l.AbsoluteTime));
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 1 }, lyrics.Select(l => l.Track));
        }

        [Fact]
        public void ChordMarkersAreDroppedAndOtherPercentSignsStay()
        {
            // Short chord names such as Am, A- and G are removed. A doubled percent sign, a word
            // between percent signs, and an unclosed word stay unchanged.
            Assert.Equal("world", KarFilters.StripChordPercents("%Am%world"));
            Assert.Equal(" line", KarFilters.StripChordPercents("%G line"));
            Assert.Equal("la", KarFilters.StripChordPercents("%A-%la"));
            Assert.Equal("100%% sure", KarFilters.StripChordPercents("100%% sure"));
            Assert.Equal("%hello%", KarFilters.StripChordPercents("%hello%"));
            Assert.Equal("%hello there", KarFilters.StripChordPercents("%hello there"));
        }
    }
}
