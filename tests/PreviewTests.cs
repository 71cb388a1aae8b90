/*
 * Tests MidiPreviewPlayer against output device 0, whose received messages are written to the file
 * named by MIDI_OUT_LOG. The constructor points that variable at a fresh temporary file for each
 * test, and Dispose clears it and deletes the file. The tests load the segment 96..288 and check
 * its length in seconds, the order and timing of the messages, replay at the segment's own tempo,
 * and seek clamping.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.Midi;
using Xunit;

namespace MidiMedleyMaker.Tests
{
    /// <summary>
    /// Runs MidiPreviewPlayer on device 0, the stand-in in stubs/winmm.c, which writes what it
    /// receives to the file named by MIDI_OUT_LOG.
    /// </summary>
    public class PreviewTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates the empty file at once, so the log exists before the device
        /// writes to it.
        /// </summary>
        private readonly string log = Path.GetTempFileName();

        public PreviewTests()
        {
            Environment.SetEnvironmentVariable("MIDI_OUT_LOG", log);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MIDI_OUT_LOG", null);
            File.Delete(log);
        }

        // 96 ticks a quarter at the default 120 BPM, so 192 ticks a second. The segment 96..288
        // lies inside note 60 and cuts note 64 at its end.
        private static MidiFile Song() => TestMidi.Build(96,
            TestMidi.Note(0, 60, 400)
                .Concat(new MidiEvent[]
                {
                    new PatchChangeEvent(100, 1, 5),
                    TestMidi.Cc(110, 7, 90),
                    new PitchWheelChangeEvent(120, 1, 10000)
                })
                .Concat(TestMidi.Note(130, 62, 20))
                .Concat(TestMidi.Note(200, 64, 150)));

        [Fact]
        public void SegmentReachesTheDeviceInOrderAndInTime()
        {
            long positionAtStop = -1;
            using (var player = new MidiPreviewPlayer())
            using (var stopped = new ManualResetEventSlim())
            {
                // The position is read inside the handler, so the assertion of 0 shows playback
                // has rewound to the segment start by the time PlaybackStopped fires.
                player.PlaybackStopped += (s, e) => { positionAtStop = player.CurrentPosition; stopped.Set(); };
                player.LoadMidiSegment(Song(), 96, 288);
                // 192 ticks at 192 ticks a second gives exactly 1.0 s.
                Assert.Equal(1.0, player.TotalSeconds, 9);

                var clock = Stopwatch.StartNew();
                player.Play();
                Assert.True(stopped.Wait(TimeSpan.FromSeconds(10)), "PlaybackStopped never fired");
                Assert.True(clock.Elapsed.TotalSeconds < 1.5 * player.TotalSeconds, $"took {clock.Elapsed.TotalSeconds:F2} s");
            }
            Assert.Equal(0, positionAtStop);

            // Note 60 sounds across the whole segment and shows up only as a NoteOff. The pitch
            // value 10000 is 78 * 128 + 16, giving the bytes 10 and 4E. Note 64's NoteOff falls
            // after 288 but is still sent, and then controller 7B goes out to each of the 16
            // channels.
            var expected = new[]
            {
                "midiOutOpen 0",
                "midiOutShortMsg 80 3C 00",
                "midiOutShortMsg C0 05 00",
                "midiOutShortMsg B0 07 5A",
                "midiOutShortMsg E0 10 4E",
                "midiOutShortMsg 90 3E 64",
                "midiOutShortMsg 80 3E 00",
                "midiOutShortMsg 90 40 64",
                "midiOutShortMsg 80 40 00"
            }.Concat(Enumerable.Range(0, 16).Select(c => $"midiOutShortMsg B{c:X} 7B 00")).ToArray();
            // Take compares only the expected prefix, so any lines after it are not checked.
            Assert.Equal(expected, File.ReadAllLines(log).Take(expected.Length));
        }

        [Fact]
        public void ReplayStartsAtTheSegmentsOwnTempo()
        {
            // The segment 96..288 holds half a second at 120 BPM, then 96 ticks at four times that
            // speed.
            var song = TestMidi.Build(96, TestMidi.Note(0, 60, 400).Concat(new[] { new TempoEvent(500000, 0), new TempoEvent(125000, 192) }));
            using (var player = new MidiPreviewPlayer())
            using (var stopped = new ManualResetEventSlim())
            {
                player.PlaybackStopped += (s, e) => stopped.Set();
                player.LoadMidiSegment(song, 96, 288);
                // 96 ticks at 500000 us take 0.5 s and 96 ticks at 125000 us take 0.125 s, for
                // 0.625 s in all.
                Assert.Equal(0.625, player.TotalSeconds, 9);
                for (int run = 1; run <= 2; run++)
                {
                    // The event is still set from the previous run and must be cleared before
                    // waiting again.
                    stopped.Reset();
                    var clock = Stopwatch.StartNew();
                    player.Play();
                    Assert.True(stopped.Wait(TimeSpan.FromSeconds(10)), "PlaybackStopped never fired");
                    // The second run must also take over 0.5 s, which it would not if it kept the
                    // fast tempo reached at the end of the first run.
                    Assert.True(clock.Elapsed.TotalSeconds > 0.8 * player.TotalSeconds, $"run {run} took {clock.Elapsed.TotalSeconds:F2} s");
                }
            }
        }

        [Fact]
        public void SeekStaysWithinTheSegment()
        {
            using (var player = new MidiPreviewPlayer())
            {
                player.LoadMidiSegment(Song(), 96, 288);
                // Positions count ticks from the segment start, so a seek is clamped to 0..192.
                player.Seek(-5);
                Assert.Equal(0, player.CurrentPosition);
                player.Seek(1000);
                Assert.Equal(192, player.CurrentPosition);
            }
        }
    }
}
