/*
 * Checks the arguments and then, for each file, builds a MidiTrackData and prints its tick count,
 * first tempo, two lengths and lyrics. It then calls the preview handler directly. The handler
 * turns the preview seconds into ticks and clamps that window to the track's StartTick..EndTick.
 * It loads the window into the shared player, plays it and blocks until PlaybackStopped. The
 * static player and previewSeconds are set in Main and read by the handler, so the handler may
 * only run inside Main's using block.
 */
using System;
using System.Linq;
using System.Threading;
using MidiMedleyMaker;
using NAudio.Midi;

namespace Preview
{
    /// <summary>
    /// Loads each file as a medley track, prints its facts and lyrics, then previews its opening
    /// or closing seconds on MIDI output device 0.
    /// Usage: Preview.exe start|end SECONDS FILE...
    /// </summary>
    internal static class Program
    {
        private static MidiPreviewPlayer player;
        private static double previewSeconds;

        private static int Main(string[] args)
        {
            // TryParse fills previewSeconds directly, so a bad number ends the run with exit code
            // 2 before any file is opened.
            if (args.Length < 3 || (args[0] != "start" && args[0] != "end") || !double.TryParse(args[1], out previewSeconds))
            {
                Console.Error.WriteLine("usage: Preview.exe start|end SECONDS FILE...");
                return 2;
            }
            var kind = args[0] == "start" ? PreviewKind.Start : PreviewKind.End;

            // The player goes into a static field so the handler can reach it, and one player
            // serves every file in turn.
            using (player = new MidiPreviewPlayer())
            {
                foreach (var path in args.Skip(2))
                {
                    var midiFile = new MidiFile(path, false);
                    var track = new MidiTrackData(midiFile)
                    {
                        FilePath = path,
                        FileName = System.IO.Path.GetFileName(path)
                    };
                    Console.WriteLine($"File: {track.FileName}");
                    Console.WriteLine($"Ticks: {track.TotalTicks}");
                    Console.WriteLine($"Tempo: {track.TempoMicrosecondsPerQuarterNote} us per quarter");
                    // The two lengths differ once the tempo changes: a song at 500000 us that
                    // slows to 1000000 us halfway prints 4 s at the first tempo and 6 s by the
                    // tempo map.
                    Console.WriteLine($"Length: {MidiDurationCalculator.FormatDuration(track.Duration.TotalSeconds)} (first tempo), "
                        + $"{MidiDurationCalculator.FormatDuration(MidiDurationCalculator.CalculateDuration(midiFile))} (tempo map)");
                    Console.WriteLine("Lyrics:");
                    // Lyrics are joined without separators, because line breaks already come as
                    // "\n" lyric entries.
                    Console.WriteLine(string.Concat(track.Lyrics.Select(l => l.Text)));

                    // The sender is passed as null, which the handler never reads.
                    OnPreviewRequested(null, new PreviewRequestEventArgs(track, kind));
                }
            }
            return 0;
        }

        private static void OnPreviewRequested(object sender, PreviewRequestEventArgs e)
        {
            var track = e.TrackData;
            // SecondsToTicks uses the first tempo, so 2 s at 480 ticks a quarter and 500000 us
            // gives 1920 ticks.
            long length = MidiDurationCalculator.SecondsToTicks(track.MidiFile, previewSeconds);
            long startTick, endTick;
            if (e.Kind == PreviewKind.Start)
            {
                startTick = track.StartTick;
                // With StartTick 0, EndTick 3840 and length 1920, a start preview covers 0..1920
                // and an end preview covers 1920..3840. A length beyond the track gives the whole
                // track.
                endTick = Math.Min(track.EndTick, startTick + length);
            }
            else
            {
                endTick = track.EndTick;
                startTick = Math.Max(track.StartTick, endTick - length);
            }

            using (var stopped = new ManualResetEventSlim())
            {
                // The handler is attached before Play so an early stop still sets the event. It is
                // detached afterwards so later files never signal this disposed event.
                EventHandler onStopped = (s, a) => stopped.Set();
                player.PlaybackStopped += onStopped;
                player.LoadMidiSegment(track.MidiFile, startTick, endTick);
                player.Play();
                // Play does nothing without a device or events, so there is nothing to wait for.
                if (player.IsPlaying) stopped.Wait();
                player.PlaybackStopped -= onStopped;
            }
            Console.WriteLine($"Preview {e.Kind}: ticks {startTick}..{endTick}, {player.TotalSeconds:F2} s");
        }
    }
}
