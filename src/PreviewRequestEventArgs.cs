using System;

namespace MidiMedleyMaker
{
    /// <summary>
    /// Event args raised when a track requests a preview.
    /// </summary>
    public class PreviewRequestEventArgs : EventArgs
    {
        /// <summary>
        /// Get-only, so handlers cannot swap the track or kind.
        /// </summary>
        public MidiTrackData TrackData { get; }
        public PreviewKind Kind { get; }

        /// <summary>
        /// Arguments are stored as given with no null check, so handlers may receive a null
        /// TrackData.
        /// </summary>
        public PreviewRequestEventArgs(MidiTrackData trackData, PreviewKind kind)
        {
            TrackData = trackData;
            Kind = kind;
        }
    }
}
