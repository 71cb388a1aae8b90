using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Midi;

namespace MidiMedleyMaker.Tests
{
    /// <summary>
    /// Makes MIDI files for the tests: the tracks are written as a type 1 file and read back
    /// through MidiFile, as the program reads a file.
    /// </summary>
    internal static class TestMidi
    {
        public static MidiFile Build(int ticksPerQuarterNote, params IEnumerable<MidiEvent>[] tracks)
        {
            var collection = new MidiEventCollection(1, ticksPerQuarterNote);
            foreach (var track in tracks)
            {
                var events = collection.AddTrack(track.OrderBy(e => e.AbsoluteTime).ToList());
                long last = events.Count == 0 ? 0 : events.Max(e => e.AbsoluteTime);
                events.Add(new MetaEvent(MetaEventType.EndTrack, 0, last));
            }
            string path = Path.GetTempFileName();
            try
            {
                MidiFile.Export(path, collection);
                return new MidiFile(path, false);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>A note on channel 1 as its NoteOn and NoteOff.</summary>
        public static IEnumerable<MidiEvent> Note(long tick, int note, int length)
        {
            var on = new NoteOnEvent(tick, 1, note, 100, length);
            return new MidiEvent[] { on, on.OffEvent };
        }

        public static MidiEvent Lyric(long tick, string text) => new TextEvent(text, MetaEventType.Lyric, tick);

        public static MidiEvent Cc(long tick, int controller, int value) =>
            new ControlChangeEvent(tick, 1, (MidiController)controller, value);

        /// <summary>A SysEx event with the given bytes between F0 and F7, read as a file holds it.</summary>
        public static MidiEvent Sysex(long tick, params byte[] payload)
        {
            var bytes = new List<byte> { 0x00, 0xF0, (byte)(payload.Length + 1) };
            bytes.AddRange(payload);
            bytes.Add(0xF7);
            var sysex = MidiEvent.ReadNextEvent(new BinaryReader(new MemoryStream(bytes.ToArray())), null);
            sysex.AbsoluteTime = tick;
            return sysex;
        }
    }
}
