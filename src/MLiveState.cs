using System.Collections.Generic;
using NAudio.Midi;

namespace MidiMedleyMaker
{
    /// <summary>
    /// Per-track state of M-Live SysEx lyric lines, keyed by line number. LastIdx holds how far
    /// each line's text has been consumed.
    /// </summary>
    internal sealed class MLiveState
    {
        public bool IsMLive;

        public bool    InSet                 = false;
        public bool    JustStartedSet        = false;

        public bool                    NeedsSetNewline       = false;

        public readonly Dictionary<int, string> LineText        = new Dictionary<int, string>();
        public readonly Dictionary<int, int>    LastIdx         = new Dictionary<int, int>();
        public readonly Dictionary<int, long>   LastUpdateTick  = new Dictionary<int, long>();
        public readonly Dictionary<int, long>   FirstSeenTick   = new Dictionary<int, long>();

        public int            CurrentLine            = -1;
        public MidiController? ChosenSyncCc          = null;
        public bool            HaveSeenValidSync     = false;
        public string         AccumulatedChunk       = "";
        public long           AccumulatedStartTick   = 0;

        public int SetBaseLine = -1;

        public void ResetForNewSet()
        {
            AccumulatedChunk = "";
            AccumulatedStartTick = 0;

            int[] targetLines = new[] { 4, 5, 6, 7 };

            if (CurrentLine == -1)
            {
                int chosenLine = -1;
                foreach (int l in targetLines)
                {
                    if (HasMoreSyllables(l)) { chosenLine = l; break; }
                }
                CurrentLine = chosenLine;
                if (CurrentLine != -1 && !LastIdx.ContainsKey(CurrentLine))
                    LastIdx[CurrentLine] = 0;
            }
            else
            {
                // Rotates from the slot after the current line, so from 5 it tries 6, 7, 4 and
                // then 5. If CurrentLine is not among 4 to 7, IndexOf gives -1 and the scan starts
                // at 4.
                int prevPos = System.Array.IndexOf(targetLines, CurrentLine);
                int chosenLine = -1;

                for (int i = 1; i <= targetLines.Length; i++)
                {
                    int candidate = targetLines[(prevPos + i) % targetLines.Length];
                    if (HasMoreSyllables(candidate)) { chosenLine = candidate; break; }
                }

                // When no line has text left, CurrentLine keeps its old value rather than
                // returning to -1.
                if (chosenLine != -1) CurrentLine = chosenLine;

                // Seeds the read position at 0 so the chosen line always has a LastIdx entry.
                if (CurrentLine != -1 && !LastIdx.ContainsKey(CurrentLine))
                    LastIdx[CurrentLine] = 0;
            }
        }

        private bool HasMoreSyllables(int ln)
        {
            // A line is pending only if its text is not blank and its position is short of the
            // text's length; a missing position counts as 0.
            if (!LineText.TryGetValue(ln, out var txt) || string.IsNullOrWhiteSpace(txt)) return false;
            int cur = LastIdx.TryGetValue(ln, out var idx) ? idx : 0;
            return cur < txt.Length;
        }
    }
}
