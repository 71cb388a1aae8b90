/*
 * Declares an enum with two values, Start and End, naming preview kinds.
 */
using System.Windows.Forms;
using System.IO.Compression;
using NAudio.Midi;

namespace MidiMedleyMaker
{
    public enum PreviewKind { Start, End }
}
