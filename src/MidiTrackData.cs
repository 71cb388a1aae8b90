/*
 * Reads a NAudio MidiFile and builds a time-sorted list of lyric events, plus helpers that convert
 * between ticks and seconds at a single tempo. The constructor takes the first tempo event, finds
 * the last event tick, extracts lyrics and then computes the duration; the duration step needs
 * TotalTicks and the tempo set first. Extraction handles one track at a time. Lyric and Text meta
 * events become entries directly. A track with matching SysEx line messages instead stores whole
 * lines, and a learned controller's values reveal characters of the current line, while zero
 * values move to the next line. Diagnostics go to files in the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.Midi;
using System.Reflection;
using System.Text;
using System.IO;

namespace MidiMedleyMaker
{
    /// <summary>
    /// Holds one loaded MIDI file with its extracted lyrics, tick range, single tempo and per-track
    /// playback settings such as fades and volume.
    /// </summary>
    public class MidiTrackData
    {
        public MidiFile MidiFile { get; set; }
        public List<LyricEvent> Lyrics { get; set; } = new List<LyricEvent>();
        public long StartTick { get; set; } = 0;
        public long EndTick { get; set; }
        public int TotalTicks { get; set; }
        public TimeSpan Duration { get; set; }
        /// <summary>
        /// Default of 500000 microseconds per quarter note (120 BPM), replaced in the constructor
        /// by the first tempo event found.
        /// </summary>
        public int TempoMicrosecondsPerQuarterNote { get; set; } = 500000;
        public double FadeInSeconds { get; set; } = 0.0;
        public double FadeOutSeconds { get; set; } = 0.0;
        public double VolumePercent { get; set; } = 100.0;
        public string FilePath { get; set; } = "";
        public string FileName { get; set; } = "";
        public string Title { get; set; } = "";

        /// <summary>
        /// Debug log path in the user's temp folder, shared by all instances because the field is
        /// static.
        /// </summary>
        private static string _logFile = Path.Combine(Path.GetTempPath(), "MidiEngine_Debug.log");

        private const int CC_DATA_ENTRY_MSB = 6;
        private const int CC_EXPRESSION     = 11;

        // Remember last committed text per MLive CC controller (per track)
        private Dictionary<int, string> _mliveLastTextPerTrack = new();
        private readonly Dictionary<int, string> _mliveLastTextPerLine = new();

        // === longest common prefix length of two strings ====================
        private int _LCP(string a, string b)
        {
            int i = 0, n = Math.Min(a.Length, b.Length);
            while (i < n && a[i] == b[i]) i++;
            return i;
        }

        // === split text into words, keeping a trailing space on all but the last ===
        private IEnumerable<string> _SplitSyllables(string text)
        {
            if (string.IsNullOrEmpty(text)) yield break;
            var words = text.Split(' ');
            for (int i = 0; i < words.Length; i++)
            {
                var w = words[i];
                if (string.IsNullOrEmpty(w)) continue;
                yield return (i < words.Length - 1) ? (w + " ") : w;
            }
        }

        /// <summary>
        /// Appends one timestamped line to the debug log and swallows any I/O error, so logging
        /// never interrupts extraction.
        /// </summary>
        static void Log(string message)
        {
            try { File.AppendAllText(_logFile, $"[{DateTime.Now:HH:mm:ss.fff}] {message}\n"); } catch { }
        }

        /// <summary>
        /// Builds all derived data at construction time, so the stored Lyrics, TotalTicks and
        /// Duration reflect the file as it was passed in.
        /// </summary>
        public MidiTrackData(MidiFile midiFile)
        {
            MidiFile = midiFile;
            try
            {
                // Scans tracks in order and takes only the first tempo event, so later tempo
                // changes do not affect any tick-to-seconds conversion in this class.
                var tempo = midiFile.Events.SelectMany(tr => tr).OfType<TempoEvent>().FirstOrDefault();
                if (tempo != null) TempoMicrosecondsPerQuarterNote = tempo.MicrosecondsPerQuarterNote;
            }
            catch { }
            // The largest AbsoluteTime across every event of every track becomes the song length
            // in ticks, and EndTick starts out covering the whole song.
            TotalTicks = (int)midiFile.Events.Max(t => t.Max(e => e.AbsoluteTime));
            EndTick = TotalTicks;
            ExtractLyrics();
            CalculateDuration();
        }

        /// <summary>
        /// Rebuilds Lyrics from scratch. Every track is scanned on its own with fresh
        /// controller-learning state, entries are sorted by tick at the end, and the result is
        /// appended to a text dump.
        /// </summary>
        void ExtractLyrics()
        {
            Lyrics.Clear();
            Log($"=== ExtractLyrics START: {FileName} ===");
            Log($"Total tracks: {MidiFile.Events.Tracks}");
            // Each track gets its own MLiveState and learning counters, so a controller learned on
            // one track is never reused on another.
            for (int t = 0; t < MidiFile.Events.Tracks; t++)
            {
                Log($"\nProcessing track {t}, events: {MidiFile.Events[t].Count}");
                var ml = new MLiveState();
                int lyricCount = 0;

                // true when the line still has text beyond its cursor
                bool NeedsFlush(int lineNum)
                {
                    // A line needs flushing only when it has stored text and its cursor has not
                    // yet reached the end. A missing cursor counts as 0, so a stored line that was
                    // never revealed is still reported.
                    if (!ml.LineText.TryGetValue(lineNum, out var flushText)) return false;
                    if (string.IsNullOrEmpty(flushText)) return false;
                    int flushIdx = ml.LastIdx.TryGetValue(lineNum, out var storedIdx) ? storedIdx : 0;
                    return flushIdx < flushText.Length;
                }
                
                // --- learning aids for timing controller detection (per track) ---
                int? learnedCc = null, learnedCh = null;
                // The pick window stays closed at -1 until the first control change that is not
                // banned; it then closes 12000 ticks later, and the best-scoring controller so far
                // may be chosen.
                int pickWindowTick = -1;
                // Keys combine controller and channel. Each array holds the last value, the number
                // of rising steps that fit the current line, the zero count and the total count.
                var scoreByCcCh = new Dictionary<int, int[]>(); // idx: 0=lastVal,1=incrementsGood,2=zeros,3=total
                int learnIncrements = 0;
                // A learned controller is dropped if, more than this many ticks after learning,
                // fewer than 5 words have been emitted through it.
                const int RELEARN_WINDOW_TICKS = 40000; // if we saw few increments this long after learning, learn again
                long learnedAtTick = -1;

                // A track holding any Lyric meta event is treated as a standard karaoke track. Its
                // plain Text events are skipped and its SysEx lines are ignored, so it never
                // enters the line mode.
                bool hasKar = MidiFile.Events[t].OfType<TextEvent>().Any(x => x.MetaEventType == MetaEventType.Lyric);

                foreach (var evt in MidiFile.Events[t])
                {
                    long absoluteTime = evt.AbsoluteTime;

                    // 1) Standard MIDI text meta events (Lyric or Text)
                    if (evt is TextEvent te && (te.MetaEventType == MetaEventType.Lyric || te.MetaEventType == MetaEventType.TextEvent))
                    {

                        // On karaoke tracks, Text events usually carry titles or credits, and only
                        // Lyric events are kept.
                        if (te.MetaEventType == MetaEventType.TextEvent && hasKar)
                        {
                            continue;
                        }

                        Log($"[META][{(te.MetaEventType == MetaEventType.Lyric ? "Lyric" : "Text")}] @{evt.AbsoluteTime} text=\"{te.Text}\"");

                        var raw = te.Text ?? "";
                       

                            // Chord markers are stripped before the leading-break check, so the
                            // break characters are tested on the cleaned text.
                            raw = KarFilters.StripChordPercents(raw);

                            int leadingBreaks = 0;
                            // Each leading backslash or slash becomes a separate newline entry,
                            // one tick after the one before it. For example, "\\/Hi" at tick 100
                            // gives newlines at 100 and 101 and "Hi" at 102, so the stable sort
                            // keeps them in order.
                            while (!string.IsNullOrEmpty(raw) && (raw[0] == '\\' || raw[0] == '/'))
                            {
                                Lyrics.Add(new LyricEvent
                                {
                                    AbsoluteTime = absoluteTime + leadingBreaks,
                                    Text = "\n",
                                    Track = t
                                });
                                leadingBreaks++;
                                raw = raw.Substring(1);
                            }

                        // Text that is empty or only whitespace after stripping is dropped, but
                        // the newline entries already added remain.
                        if (!string.IsNullOrWhiteSpace(raw))
                        {
                            Lyrics.Add(new LyricEvent { AbsoluteTime = absoluteTime + leadingBreaks, Text = raw, Track = t });
                            lyricCount++;
                        }                     

                    }
                    // 2) M-Live SysEx text lines — be stricter about header
                    else if (evt.CommandCode == MidiCommandCode.Sysex && evt is SysexEvent sx && TryGetSysexPayload(sx, out var payload) && payload != null && payload.Length >= 6)
                    {
                        // Only a payload with this exact four-byte header is taken as a line
                        // message, and only on tracks without Lyric events. Seeing one switches
                        // the track into line mode for all later control changes.
                        if (!hasKar && payload[0] == 0x00 && payload[1] == 0x20 && (payload[2] == 0x24 || payload[2] == 0x36) && payload[3] == 0x00)
                        {
                            ml.IsMLive = true;
                            int lineNum = payload[4];
                            // Only line slots 4 to 7 carry lyric text; other slot numbers still
                            // mark the track as line mode but store nothing.
                            if (lineNum >= 4 && lineNum <= 7)
                            {
                                // Text starts after the header and line byte. A trailing 0xF7 and
                                // then a trailing 0x0A are trimmed, so a 12-byte payload ending in
                                // both yields 5 text bytes (12-5=7, then 6, then 5).
                                int offset = 5;
                                int len = payload.Length - offset;
                                if (len > 0 && payload[payload.Length - 1] == 0xF7) len--;
                                if (len > 0 && payload[offset + len - 1] == 0x0A) len--;
                                if (len > 0)
                                {
                                    // ISO-8859-1 maps each byte to exactly one character, so
                                    // character positions match the byte counts that controller
                                    // values point at.
                                    string newText = Encoding.GetEncoding("ISO-8859-1").GetString(payload, offset, len);

                                    string prevText = ml.LineText.TryGetValue(lineNum, out var prev) ? prev : "";
                                    // The part beyond the previous text's length, or the whole new
                                    // text if it is not longer, is computed only for the log line
                                    // below.
                                    string deltaNew = newText.Length > prevText.Length ? newText.Substring(prevText.Length) : newText;

                                    // Replacing the line keeps its cursor. The next step clamps
                                    // that cursor so it never points past the end of a shorter
                                    // replacement.
                                    ml.LineText[lineNum] = newText;

                                    // ensure cursor structures are initialized even if no X1 was seen
                                    if (!ml.LastIdx.ContainsKey(lineNum)) ml.LastIdx[lineNum] = 0;

                                    if (ml.LastIdx[lineNum] > newText.Length) ml.LastIdx[lineNum] = newText.Length;
                                    // lock active MLive line on first commit
                                    if (ml.CurrentLine == -1)
                                        ml.CurrentLine = lineNum;

                                    // track last write tick for flow release window
                                    ml.LastUpdateTick[lineNum] = evt.AbsoluteTime;

                                    // ensure lifecycle tracked
                                    if (!ml.FirstSeenTick.ContainsKey(lineNum))
                                        ml.FirstSeenTick[lineNum] = evt.AbsoluteTime;

                                    Log($"[ExtractLyrics][SYX→DELTA] @{absoluteTime} line {lineNum} delta='{deltaNew}'");
                                }
                           }
                        }
                    }
                    // 3) CC 31
                    else if (evt is ControlChangeEvent cce && cce.Controller == (MidiController)31)
                    {
                        // Only logs CC31. The line-mode block below is a separate if, so the same
                        // event is also processed there.
                        Log($"[CC31] @{evt.AbsoluteTime} ch={evt.Channel} val={cce.ControllerValue}");
                    }
                    // 4) M-Live path:
                    //    IMPORTANT: We learn MLive timing CC only if the track looks Sync-style.
                    //    We also explicitly IGNORE CC0/CC32/CC64/RPN MSB-LSB for the timing choice.
                    if (ml.IsMLive && evt is ControlChangeEvent ccc)
                    {
                        // Runs for every control change once the track has shown a line message,
                        // whether or not a timing controller has been learned yet.
                        int cc = (int)ccc.Controller;      // 0..127
                        int ch = ccc.Channel;              // 0..15
                        int val = ccc.ControllerValue;     // 0..127
                        
                        // --- learn per (cc,ch) while we still don't know which is the timing controller ---
                        // NEVER count classic banks/RPN as "timing controller"
                        bool banned =
                            cc == (int)MidiController.BankSelect ||
                            cc == (int)MidiController.BankSelectLsb ||
                            cc == (int)MidiController.Sustain ||
                            cc == 98 || cc == 99 || cc == 100 || cc == 101 ||  // NRPN/RPN LSB/MSB
                            cc == 0x5B || cc == 0x5D || // reverb/chorus depth
                            cc == (int)MidiController.Modulation ||
                            cc == CC_DATA_ENTRY_MSB;

                        // Open the pick window on the first eligible controller
                        if (pickWindowTick < 0 && !banned)
                            pickWindowTick = (int)absoluteTime + 12000;

                        // While no controller is learned, events only feed the scores and no text
                        // is revealed, so reveals before the pick are not replayed.
                        if (learnedCc == null || learnedCh == null)
                        {
                            var cur = ml.CurrentLine;
                            // Scoring needs a current line with text, because a rising value only
                            // counts when it is no larger than that line's length. A banned
                            // controller is never scored.
                            if (cur != -1 && ml.LineText.TryGetValue(cur, out var curText) && !string.IsNullOrEmpty(curText) && !banned)
                            {
                                // Packs controller and channel into one key. For example, CC 31 on
                                // channel 0 gives 31<<8 = 7936; the window pick below reverses
                                // this with >>8 and &0xFF.
                                int key = (cc << 8) | ch;
                                if (!scoreByCcCh.TryGetValue(key, out var arr))
                                {
                                    arr = new int[] { -1, 0, 0, 0 };
                                    scoreByCcCh[key] = arr;
                                }

                                if (val == 0) arr[2]++; // zeros
                                if (val >= 0) arr[3]++; // total
                                // A step counts as good only when the value rises above the
                                // previous one for the same key and still fits inside the current
                                // line, as a character cursor would.
                                if (arr[0] >= 0 && val > arr[0])
                                {
                                    if (val <= curText.Length) arr[1]++;
                                }
                                arr[0] = val;

                                // Eight good steps choose the controller at once, without waiting
                                // for the pick window to close.
                                if (arr[1] >= 8)
                                {
                                    learnedCc = cc; learnedCh = ch;
                                    learnIncrements = 0; 
                                    learnedAtTick = absoluteTime;
                                    Log($"[Detect][Extract] TimingController = CC {learnedCc} (ch {learnedCh}) @tick {absoluteTime} (early pick)");
                                }
                                else if (pickWindowTick > 0 && absoluteTime >= pickWindowTick)
                                {
                                    // After the window closes, the key with the most good steps
                                    // wins. A later key replaces the leader only with a strictly
                                    // higher count, and at least 3 good steps are needed,
                                    // otherwise scoring goes on.
                                    int bestKey = -1, bestInc = -1;
                                    foreach (var kvp in scoreByCcCh)
                                    {
                                        int inc = kvp.Value[1];
                                        if (inc > bestInc) { bestInc = inc; bestKey = kvp.Key; }
                                    }
                                    if (bestKey >= 0 && bestInc >= 3)
                                    {
                                        learnedCc = (bestKey >> 8) & 0xFF;
                                        learnedCh = bestKey & 0xFF;
                                        learnIncrements = 0; learnedAtTick = absoluteTime;
                                        Log($"[Detect][Extract] TimingController = CC {learnedCc} (ch {learnedCh}) @tick {absoluteTime} (window pick inc={bestInc})");
                                    }
                                }
                            }
                        }
                        else if (learnedAtTick >= 0 && absoluteTime - learnedAtTick > RELEARN_WINDOW_TICKS && learnIncrements < 5)
                        {
                            // Learning starts over with empty scores and a new 12000-tick window.
                            // The event that triggers this is not used for reveal.
                            Log($"[Detect][Extract] Re-learn timer (few increments) at tick {absoluteTime} (prev CC {learnedCc} ch {learnedCh})");
                            learnedCc = null; learnedCh = null;
                            scoreByCcCh.Clear();
                            pickWindowTick = (int)absoluteTime + 12000;
                        }
                        else if (learnedCc != null && learnedCh != null && cc == learnedCc && ch == learnedCh)
                        {
                            // SET Change (CC31 value=127)
                            if (cc == 31 && val == 127)
                            {
                                 

                                if (!string.IsNullOrWhiteSpace(ml.AccumulatedChunk))
                                {
                                    Lyrics.Add(new LyricEvent
                                    {
                                        AbsoluteTime = ml.AccumulatedStartTick,
                                        Text = ml.AccumulatedChunk,
                                        Track = t
                                    });
                                    lyricCount++;
                                    ml.AccumulatedChunk = "";
                                    ml.AccumulatedStartTick = 0;
                                }

                                int finishLine = ml.CurrentLine;
                                if (finishLine >= 4 && finishLine <= 7 &&
                                    ml.LineText.TryGetValue(finishLine, out var finText) &&
                                    !string.IsNullOrEmpty(finText))
                                {
                                    // The rest of the line from the cursor is emitted at this
                                    // tick, one entry per space-separated piece. The cursor is
                                    // then moved to the end so the same tail is not emitted twice.
                                    int start = ml.LastIdx.TryGetValue(finishLine, out var li) ? li : 0;
                                    if (start < finText.Length)
                                    {
                                        var tail = finText.Substring(start);
                                        if (!string.IsNullOrWhiteSpace(tail))
                                        {
                                        // The split keeps empty entries here, so runs of spaces
                                        // produce separate entries for the empty pieces.
                                        var phrases = tail.Split(new[] { ' ' }, StringSplitOptions.None);
                                            for (int i = 0; i < phrases.Length; i++)
                                            {
                                                var emitPhrase = (i < phrases.Length - 1) ? phrases[i] + " " : phrases[i];
                                                Lyrics.Add(new LyricEvent { AbsoluteTime = absoluteTime, Text = emitPhrase, Track = t });
                                                lyricCount++;
                                            }
                                            Log($"[ExtractLyrics][CCX {cc}] FLUSH remaining @ {evt.AbsoluteTime} -> '{tail}' (line {finishLine})");
                                        }
                                        ml.LastIdx[finishLine] = finText.Length;
                                    }
                                }

                                ml.InSet = true;
                                ml.JustStartedSet = true;
                                ml.NeedsSetNewline = true;
                                ml.CurrentLine = 4;

                                if (!ml.LastIdx.ContainsKey(4)) ml.LastIdx[4] = 0;
                                ml.LastIdx[4] = 0;
                                Log($"[ExtractLyrics][CC {cc}] value=127 → StartSet line=4 (newline deferred to first 0)");
                            }
                            // value = 0 (Advance)
                            else if (cc == 31 && val == 0)
                            {
                                // Remembers the line before any step, so a newline is added only
                                // when the line actually changes.
                                int cur = ml.CurrentLine;
                                // The first 0 after a start stays on line 4 when nothing has been
                                // revealed there yet, and places the set's deferred newline.
                                // Otherwise it takes the normal step below, which flushes line 4
                                // and places the newline as it moves to line 5.
                                bool holdLine4 = false;
                                if (ml.JustStartedSet)
                                {
                                    ml.JustStartedSet = false;
                                    // If this is the very first 0 after StartSet AND nothing consumed yet,
                                    // just hold the first segment on line 4 — do NOT advance yet.
                                    var idx4 = ml.LastIdx.TryGetValue(4, out var li4) ? li4 : 0;
                                    holdLine4 = ml.CurrentLine == 4 && idx4 == 0;
                                    if (holdLine4 && ml.NeedsSetNewline)
                                    {
                                        Lyrics.Add(new LyricEvent
                                        {
                                            AbsoluteTime = absoluteTime,
                                            Text = "\n",
                                            Track = t
                                        });
                                        lyricCount++;
                                        Log($"[ExtractLyrics][CC {cc}] first 0 after StartSet → stay on line 4 (set newline placed)");
                                    }
                                    // The pending newline is cleared either way. When not holding,
                                    // the newline comes from the line switch below.
                                    ml.NeedsSetNewline = false;
                                }
                                if (!holdLine4)
                                {
                                    if (!string.IsNullOrWhiteSpace(ml.AccumulatedChunk))
                                    {
                                        Lyrics.Add(new LyricEvent
                                        {
                                            AbsoluteTime = ml.AccumulatedStartTick,
                                            Text = ml.AccumulatedChunk,
                                            Track = t
                                        });
                                        lyricCount++;
                                        Log($"[ExtractLyrics][CC {cc}] FLUSH buffer @{ml.AccumulatedStartTick} -> '{ml.AccumulatedChunk}' (line {cur})");
                                        ml.AccumulatedChunk = "";
                                        ml.AccumulatedStartTick = 0;
                                    }

                                    // safe line finish (only 4..7) — may produce TOP..length (noReveal tail)
                                    if (cur >= 4 && cur <= 7 &&
                                        ml.LineText.TryGetValue(cur, out var txt) &&
                                        !string.IsNullOrEmpty(txt))
                                    {
                                        int start = ml.LastIdx.TryGetValue(cur, out var li) ? li : 0;
                                        if (start < txt.Length)
                                        {
                                            var tail = txt.Substring(start);
                                            if (!string.IsNullOrWhiteSpace(tail))
                                            {
                                                // Unlike the set-start flush, empty entries are
                                                // removed here, so runs of spaces do not produce
                                                // empty lyric entries.
                                                var phrases = tail.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                                for (int i = 0; i < phrases.Length; i++)
                                                {
                                                    var emitPhrase = (i < phrases.Length - 1) ? phrases[i] + " " : phrases[i];
                                                    Lyrics.Add(new LyricEvent { AbsoluteTime = absoluteTime, Text = emitPhrase, Track = t });
                                                    lyricCount++;
                                                }
                                                Log($"[ExtractLyrics][CC {cc}] FLUSH remaining @{evt.AbsoluteTime} -> '{tail}' (line {cur})");
                                            }
                                            ml.LastIdx[cur] = txt.Length; // mark whole tail as consumed
                                        }
                                    }
                                    // Lines cycle 4, 5, 6, 7, then back to 4. Any current line
                                    // outside that range restarts at 4.
                                    ml.CurrentLine = (ml.CurrentLine >= 4 && ml.CurrentLine <= 7)
                                        ? (ml.CurrentLine == 7 ? 4 : ml.CurrentLine + 1)
                                        : 4;
                                    // The new line's cursor always starts at 0, even if it was
                                    // partly revealed before.
                                    ml.LastIdx[ml.CurrentLine] = 0;

                                    // add newline when switching lines
                                    if (cur != -1 && cur != ml.CurrentLine)
                                    {
                                        Lyrics.Add(new LyricEvent
                                        {
                                            AbsoluteTime = absoluteTime,
                                            Text = "\n",
                                            Track = t
                                        });
                                        lyricCount++;
                                    }

                                    Log($"[ExtractLyrics][CC {cc}] value=0 → Next line {ml.CurrentLine} (normal step)");
                                }
                            }
                            else if (val == 0)
                            {
                                // we're advancing → FLUSH current line (robust 'noReveal' boundary)
                                int cur = ml.CurrentLine;

                                // Flush accumulated text first
                                if (!string.IsNullOrWhiteSpace(ml.AccumulatedChunk))
                                {
                                    Lyrics.Add(new LyricEvent
                                    {
                                        AbsoluteTime = ml.AccumulatedStartTick,
                                        Text = ml.AccumulatedChunk,
                                        Track = t
                                    });
                                    lyricCount++;
                                    Log($"[ExtractLyrics][CC {cc}] FLUSH buffer @{ml.AccumulatedStartTick} -> '{ml.AccumulatedChunk}' (line {cur})");
                                    ml.AccumulatedChunk = string.Empty;
                                    ml.AccumulatedStartTick = 0;
                                }

                                // NeedsFlush also rejects a line with no stored text or one whose
                                // cursor has reached the end.
                                if (cur != -1 && NeedsFlush(cur))
                                {
                                    var text = ml.LineText[cur];

                                    // write the REMAINING part from current index (may be '*'-tail for noReveal)
                                    int start = ml.LastIdx.TryGetValue(cur, out var li) ? li : 0;

                                    // The cursor is clamped to the text length whenever a line is
                                    // replaced, so the substring here stays in range.
                                    var rem = text.Substring(start);
                                    if (!string.IsNullOrWhiteSpace(rem))
                                    {
                                        var words = rem.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                        for (int i = 0; i < words.Length; i++)
                                        {
                                            var w = words[i];
                                            if (i < words.Length - 1) w += " ";
                                            Lyrics.Add(new LyricEvent { AbsoluteTime = absoluteTime, Text = w, Track = t });
                                            lyricCount++;
                                        }
                                        Log($"[ExtractLyrics][CC {cc}] FLUSH remaining @{evt.AbsoluteTime} -> '{rem}' (line {cur})");
                                    }

                                    // IMPORTANT: mark the whole line as consumed so future CC advances
                                    // (i.e., +start-only) won't re-emit the '*'-tail again.
                                    ml.LastIdx[cur] = text.Length;
                                }

                                if (!ml.InSet)
                                {
                                    ml.InSet = true;       // we’re in an active SET now
                                    ml.CurrentLine = 4;    // start at line 4 (first lyric line)
                                                           // DO NOT increment here – CC0 is only "commit"
                                }
                                else
                                {
                                    // Same 4 to 7 cycle as the CC31 step.
                                    ml.CurrentLine = (ml.CurrentLine >= 4 && ml.CurrentLine <= 7)
                                        ? (ml.CurrentLine == 7 ? 4 : ml.CurrentLine + 1)
                                        : 4;
                                }

                                // Unlike the CC31 step, an existing cursor on the new line is kept
                                // rather than set to 0.
                                if (!ml.LastIdx.ContainsKey(ml.CurrentLine)) ml.LastIdx[ml.CurrentLine] = 0;

                                // add newline when switching lines
                                if (cur != -1 && cur != ml.CurrentLine)
                                {
                                    Lyrics.Add(new LyricEvent
                                    {
                                        AbsoluteTime = absoluteTime,
                                        Text = "\n",
                                        Track = t
                                    });
                                    lyricCount++;
                                }

                                Log($"[ExtractLyrics][CC {cc}] value=0 → Next line {ml.CurrentLine} (InSet={ml.InSet})");
                            }

                            // normal advancing
                            else
                            {
                                // if we somehow have no current line, reset the set state
                                if (ml.CurrentLine == -1) ml.ResetForNewSet();

                                string text = null;
                                // With no text on the current line, the event is skipped and the
                                // loop moves on to the next event.
                                if (!ml.LineText.TryGetValue(ml.CurrentLine, out text) || string.IsNullOrEmpty(text))
                                {
                                    continue;
                                }

                                int lastIdx = ml.LastIdx.TryGetValue(ml.CurrentLine, out var li) ? li : 0;
                                // Values past the end are capped at the text length. A value at or
                                // below the cursor reveals nothing and leaves the cursor where it
                                // is.
                                int newIdx = Math.Min(val, text.Length);

                                if (newIdx > lastIdx)
                                {
                                    // For example, with line "hello world", cursor 3 and value 8,
                                    // the new segment is "lo wo".
                                    var segment = text.Substring(lastIdx, newIdx - lastIdx);

                                    // Accumulate while mid-word
                                    if (string.IsNullOrEmpty(ml.AccumulatedChunk))
                                    {
                                        ml.AccumulatedStartTick = absoluteTime;
                                    }
                                    // The buffer keeps the tick where its first character
                                    // appeared, so a word is timed from its start rather than its
                                    // end.
                                    ml.AccumulatedChunk += segment;

                                    // Emit words that are complete (not being held now)
                                    if (segment.Contains(" "))
                                    {
                                        // Continuing the example, a buffer of "hello wo" splits
                                        // into "hello" and "wo". "hello " is emitted at the
                                        // buffer's start tick, and "wo" stays buffered from the
                                        // current tick.
                                        var parts = ml.AccumulatedChunk.Split(new[] { ' ' }, StringSplitOptions.None);
                                        // Emit all complete words (not including the last, which might continue)
                                        for (int i = 0; i < parts.Length - 1; i++)
                                        {
                                            if (!string.IsNullOrEmpty(parts[i]))
                                            {
                                                Lyrics.Add(new LyricEvent
                                                {
                                                    AbsoluteTime = ml.AccumulatedStartTick,
                                                    Text = parts[i] + " ",
                                                    Track = t
                                                });
                                                lyricCount++;
                                                // Only words emitted here count toward keeping the
                                                // learned controller; flushes on 0 and set starts do
                                                // not.
                                                learnIncrements++;
                                                Log($"[ExtractLyrics][CC {cc}] EMIT word @{ml.AccumulatedStartTick} -> '{parts[i]} ' (line {ml.CurrentLine})");
                                            }
                                        }
                                        // Keep the last part as the new accumulated chunk
                                        ml.AccumulatedChunk = parts[parts.Length - 1];
                                        // The leftover part of the buffer is re-timed to this
                                        // event, because its earlier characters were emitted with
                                        // the finished words.
                                        ml.AccumulatedStartTick = absoluteTime;
                                    }
                                    else
                                    {
                                        Log($"[ExtractLyrics][CC {cc}] ACCUMULATE idx {lastIdx}->{newIdx} @{absoluteTime} -> '{segment}' (buffer now: '{ml.AccumulatedChunk}', line {ml.CurrentLine})");
                                    }

                                    // Update last index
                                    ml.LastIdx[ml.CurrentLine] = newIdx;
                                }
                            }
                        }
                    }
                }
                // The track's end flushes what no later 0 step did: the buffered word at its
                // start tick, then the unrevealed tail of a line revealed in part, at the last
                // event's tick.
                if (ml.IsMLive)
                {
                    if (!string.IsNullOrWhiteSpace(ml.AccumulatedChunk))
                    {
                        Lyrics.Add(new LyricEvent { AbsoluteTime = ml.AccumulatedStartTick, Text = ml.AccumulatedChunk, Track = t });
                        lyricCount++;
                    }
                    // A cursor of 0 means the line was never revealed, and it is left out of the
                    // end flush.
                    int endIdx = ml.LastIdx.TryGetValue(ml.CurrentLine, out var storedEndIdx) ? storedEndIdx : 0;
                    if (endIdx > 0 && NeedsFlush(ml.CurrentLine))
                    {
                        // The tail has no reveal time of its own, so it is placed at the track's
                        // last event.
                        long endTime = MidiFile.Events[t].Last().AbsoluteTime;
                        var endWords = ml.LineText[ml.CurrentLine].Substring(endIdx).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < endWords.Length; i++)
                        {
                            Lyrics.Add(new LyricEvent { AbsoluteTime = endTime, Text = i < endWords.Length - 1 ? endWords[i] + " " : endWords[i], Track = t });
                            lyricCount++;
                        }
                    }
                }
                Log($"Track {t} (MLive={ml.IsMLive}) Lyrics extracted: {lyricCount}");
            }
            // Entries from all tracks are merged by tick. OrderBy is a stable sort, so entries on
            // the same tick keep the order in which they were added.
            Lyrics = Lyrics.OrderBy(l => l.AbsoluteTime).ToList();
            Log($"=== ExtractLyrics END: Total lyrics = {Lyrics.Count} ===\n");
            // save to TXT
            try
            {
                // The dump is appended to a fixed temp file, so each loaded file adds another
                // block. Write errors are ignored.
                var txtPath = Path.Combine(Path.GetTempPath(), "MidiEngine_Lyrics.txt");
                var sb = new StringBuilder();
                sb.AppendLine($"=== LYRICS EXTRACTED FROM: {FileName} ===");
                sb.AppendLine($"Total lyrics: {Lyrics.Count}\n");
                foreach (var lyric in Lyrics)
                {
                    // Ticks are zero-padded to six digits, and newline entries are written as the
                    // two characters \n so each entry stays on one line.
                    sb.AppendLine($"[{lyric.AbsoluteTime:D6}] Track {lyric.Track}: {lyric.Text.Replace("\n", "\\n")}");
                }
                File.AppendAllText(txtPath, sb.ToString());
                Log($"Lyrics saved to: {txtPath}");
            }
            catch { }
        }
        /// <summary>
        /// Uses one tempo for the whole song. For example, 480 ticks per quarter note at 500000
        /// microseconds gives 960 ticks per second, so 9600 ticks last 10 seconds.
        /// </summary>
        void CalculateDuration()
        {
            double ticksPerSecond = MidiFile.DeltaTicksPerQuarterNote * 1000000.0 / TempoMicrosecondsPerQuarterNote;
            Duration = TimeSpan.FromSeconds(TotalTicks / ticksPerSecond);
        }
        /// <summary>
        /// Same single-tempo rate as CalculateDuration. At 960 ticks per second, tick 480 maps to
        /// 0.5 seconds.
        /// </summary>
        public double GetTimeInSeconds(long tick)
        {
            double ticksPerSecond = MidiFile.DeltaTicksPerQuarterNote * 1000000.0 / TempoMicrosecondsPerQuarterNote;
            return tick / ticksPerSecond;
        }
        /// <summary>
        /// Inverse of GetTimeInSeconds. The cast truncates, so at 960 ticks per second 2.5 seconds
        /// gives tick 2400 and 0.0011 seconds gives tick 1.
        /// </summary>
        public long GetTickFromSeconds(double seconds)
        {
            double ticksPerSecond = MidiFile.DeltaTicksPerQuarterNote * 1000000.0 / TempoMicrosecondsPerQuarterNote;
            return (long)(seconds * ticksPerSecond);
        }

        // Make SysEx payload extraction resilient across NAudio versions
        private static bool TryGetSysexPayload(SysexEvent ev, out byte[] payload)
        {
            payload = null;
            // Preferred: use the generic helper
            byte[] data = null;
            // Tries the helper first. If it throws or finds nothing, reflection then also looks at
            // non-public members.
            try { data = SysexHelper.GetData(ev); } catch {}
            if (data == null)
            {
                // Fallback: reflect into raw bytes for older NAudio
                var t = ev.GetType();
                // The Data property and then the data field are tried, including non-public ones
                // that the helper's public-only lookups cannot see.
                var p = t.GetProperty("Data", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (p != null) { try { data = p.GetValue(ev) as byte[]; } catch {} }
                if (data == null)
                {
                    var f = t.GetField("data", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (f != null) { try { data = f.GetValue(ev) as byte[]; } catch {} }
                }
            }
            if (data == null || data.Length == 0) return false;

            // Some providers keep a leading "len+1" byte before F0; accept either 'data' or '1 + data'
            if (data.Length >= 2 && (data[0] == data.Length - 1 || data[0] == data.Length))
            {
                payload = new byte[data.Length - 1];
                Array.Copy(data, 1, payload, 0, payload.Length);
            }
            else payload = data;
            return true;
        }
    }
    internal static class SysexHelper {
        /// <summary>
        /// Tries, in order, a public Data property, a public data field and a public GetData
        /// method. It returns the first byte array obtained, moving to the next step when one
        /// throws.
        /// </summary>
        public static byte[] GetData(SysexEvent sysex)
        {
            if (sysex == null) return null;

            // 1) Common property name "Data"
            var p1 = sysex.GetType().GetProperty("Data");
            if (p1 != null)
            {
                try { return p1.GetValue(sysex) as byte[]; } catch { /* ignore */ }
            }

            // 2) Common field name "data"
            var f1 = sysex.GetType().GetField("data");
            if (f1 != null)
            {
                try { return f1.GetValue(sysex) as byte[]; } catch { /* ignore */ }
            }

            // 3) Some versions may expose a method GetData()
            var m1 = sysex.GetType().GetMethod("GetData");
            if (m1 != null)
            {
                try { return m1.Invoke(sysex, null) as byte[]; } catch { /* ignore */ }
            }

            // Null here tells TryGetSysexPayload to go on to its own reflection lookups.
            return null;
        }
    }
}
