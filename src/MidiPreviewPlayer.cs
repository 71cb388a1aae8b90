/*
 * Cuts a tick range out of a MIDI file into a time-sorted list of events with times relative to
 * the range start, then plays that list on MIDI output device 0. LoadMidiSegment must run before
 * Play. A 5 ms timer converts elapsed wall-clock time into ticks at the current tempo and sends
 * every event whose time has been reached. Play, Pause, Stop and Seek share the position, event
 * index, tempo and note set with that timer callback under playbackLock. The set of sounding notes
 * lets Pause and Stop silence them. PlaybackStopped is raised when the position reaches
 * TotalTicks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NAudio.Midi;

namespace MidiMedleyMaker
{
    /// <summary>
    /// MIDIプレビュー再生クラス
    /// </summary>
    public class MidiPreviewPlayer : IDisposable
    {
        /// <summary>
        /// Null when device 0 could not be opened, in which case Play returns at once and
        /// SendMidiEvent and StopAllNotes do nothing.
        /// </summary>
        private MidiOut midiOut;
        /// <summary>
        /// Null until LoadMidiSegment runs; afterwards it is sorted by AbsoluteTime, measured in
        /// ticks from the segment start.
        /// </summary>
        private List<MidiEvent> previewEvents;
        private Timer playbackTimer;
        /// <summary>
        /// Position in ticks from the segment start; Seek clamps it to 0..TotalTicks, but the
        /// callback can overshoot TotalTicks by one step before Stop resets it.
        /// </summary>
        private long currentTicks;
        /// <summary>
        /// Index of the next event to send; every earlier event lies before the position.
        /// </summary>
        private int currentEventIndex;
        private bool isPlaying;
        /// <summary>
        /// Keys are channel * 128 + note number, so channel 2 note 60 becomes 316, and /128 and
        /// %128 recover both parts.
        /// </summary>
        private HashSet<int> activeNotes;
        private int ticksPerQuarterNote;
        private double microsecondsPerQuarterNote;
        // The tempo in force at the segment's start, restored when playback stops.
        private double segmentStartMicrosecondsPerQuarterNote = 500000;
        // Guards the position, event index, tempo and note set shared with the timer callback.
        private readonly object playbackLock = new object();
        /// <summary>
        /// Wall-clock instant up to which elapsed time has already been turned into ticks.
        /// </summary>
        private DateTime lastUpdateTime;

        public event EventHandler<long> PositionChanged;
        public event EventHandler PlaybackStopped;

        /// <summary>
        /// endTick - startTick; a segment from 1920 to 3840 gives 1920.
        /// </summary>
        public long TotalTicks { get; private set; }
        public double TotalSeconds { get; private set; }
        public long CurrentPosition => currentTicks;
        public bool IsPlaying => isPlaying;

        /// <summary>
        /// プレビュー再生クラスのコンストラクタ
        /// </summary>
        public MidiPreviewPlayer()
        {
            // 利用可能なMIDIデバイスを確認
            try
            {
                // Any exception while opening the device leaves playback disabled instead of
                // failing construction.
                midiOut = new MidiOut(0); // デバイス0を使用
            }
            catch
            {
                // MIDIデバイスが見つからない場合は再生しない
                midiOut = null;
            }
            
            activeNotes = new HashSet<int>();
            microsecondsPerQuarterNote = 500000; // デフォルト120BPM
        }

        /// <summary>
        /// MIDIセグメントを読み込み
        /// </summary>
        public void LoadMidiSegment(MidiFile midiFile, long startTick, long endTick)
        {
            // Silences and resets the current segment before its events are replaced.
            Stop();
            
            previewEvents = new List<MidiEvent>();
            TotalTicks = endTick - startTick;
            ticksPerQuarterNote = midiFile.DeltaTicksPerQuarterNote;

            // 正確な秒数を計算
            TotalSeconds = MidiDurationCalculator.CalculateSegmentDuration(midiFile, startTick, endTick);

            // 開始位置でのテンポを取得
            microsecondsPerQuarterNote = MidiDurationCalculator.GetTempoAtTick(midiFile, startTick);
            // Saved so that Stop can undo tempo changes applied by tempo events during playback,
            // and a replay from 0 starts at the right tempo.
            segmentStartMicrosecondsPerQuarterNote = microsecondsPerQuarterNote;

            // 指定範囲のイベントを収集し、ノートペアリング補正を適用
            var active = new Dictionary<int, NoteOnEvent>();
            for (int track = 0; track < midiFile.Tracks; track++)
            {
                foreach (var ev in midiFile.Events[track])
                {
                    // This assumes each track's events are in time order, so nothing later in the
                    // track can matter once endTick is reached.
                    if (ev.AbsoluteTime >= endTick) break;

                    // NoteOn
                    if (ev is NoteOnEvent noteOn && noteOn.Velocity > 0)
                    {
                        int key = (noteOn.Channel * 128) + noteOn.NoteNumber;
                        // A NoteOn before the range marks the note as held into it; a NoteOn
                        // inside the range drops the mark, because the segment replays that note
                        // itself.
                        if (ev.AbsoluteTime < startTick)
                        {
                            active[key] = noteOn; // セグメント開始前に発音しているノート
                        }
                        else
                        {
                            active.Remove(key); // 後続のNote Onで再開
                        }
                    }
                    else if (ev is NoteEvent noteEvent && noteEvent.CommandCode != MidiCommandCode.KeyAfterTouch)
                    {
                        int key = (noteEvent.Channel * 128) + noteEvent.NoteNumber;
                        active.Remove(key); // NoteOff で解除
                    }
                }
            }

            // セグメント冒頭で補正用の NoteOff(0tick) を発行
            foreach (var kv in active)
            {
                var orig = kv.Value;
                // The NoteOff sits at relative tick 0 with velocity 0. These events are added
                // first, and OrderBy is a stable sort, so they stay ahead of the other tick-0
                // events.
                var noteOff = new NoteEvent(0, orig.Channel, MidiCommandCode.NoteOff, orig.NoteNumber, 0);
                previewEvents.Add(noteOff);
            }

            // Notes started inside the range and not yet ended, using the same key encoding; each
            // one left at the end gets a NoteOff at TotalTicks.
            var activeEndingNotes = new HashSet<int>();

            foreach (var track in midiFile.Events)
            {
                foreach (var midiEvent in track)
                {
                    // Unlike the first pass, this loop does not break early; it filters each event
                    // to startTick <= time < endTick.
                    if (midiEvent.AbsoluteTime >= startTick && midiEvent.AbsoluteTime < endTick)
                    {
                        // 相対時間に変換
                        long relativeTime = midiEvent.AbsoluteTime - startTick;
                        
                        // NoteOnEventの場合
                        if (midiEvent is NoteOnEvent noteOn && noteOn.Velocity > 0)
                        {
                            int key = (noteOn.Channel * 128) + noteOn.NoteNumber;
                            activeEndingNotes.Add(key);

                            // The pairing's length is copied when it can be read; a non-positive
                            // length, or an exception while reading it, leaves 0.
                            int duration = 0;
                            try
                            {
                                int nlen = noteOn.NoteLength;
                                if (nlen > 0) duration = nlen;
                            }
                            catch { duration = 0; }
                        
                            // New event objects are built, so the events in midiFile keep their
                            // own times.
                            var newNoteOn = new NoteOnEvent(relativeTime, noteOn.Channel, noteOn.NoteNumber, noteOn.Velocity, duration);
                            previewEvents.Add(newNoteOn);

                        }
                        // NoteEventの場合（NoteOffも含む）
                        else if (midiEvent is NoteEvent noteEvent)
                        {
                            int key = (noteEvent.Channel * 128) + noteEvent.NoteNumber;
                            if (noteEvent.CommandCode != MidiCommandCode.KeyAfterTouch)
                                activeEndingNotes.Remove(key);

                            var newNoteEvent = new NoteEvent(relativeTime,
                                noteEvent.Channel, 
                                noteEvent.CommandCode,
                                noteEvent.NoteNumber, 
                                noteEvent.Velocity);
                            previewEvents.Add(newNoteEvent);
                        }
                        // その他のイベント（プログラムチェンジ、コントロールチェンジなど）
                        else if (midiEvent is PatchChangeEvent patchEvent)
                        {
                            var newPatchEvent = new PatchChangeEvent(relativeTime,
                                patchEvent.Channel,
                                patchEvent.Patch);
                            previewEvents.Add(newPatchEvent);
                        }
                        else if (midiEvent is ControlChangeEvent controlEvent)
                        {
                            var newControlEvent = new ControlChangeEvent(relativeTime,
                                controlEvent.Channel,
                                controlEvent.Controller,
                                controlEvent.ControllerValue);
                            previewEvents.Add(newControlEvent);
                        }
                        else if (midiEvent is PitchWheelChangeEvent pitchEvent)
                        {
                            var newPitchEvent = new PitchWheelChangeEvent(relativeTime,
                                pitchEvent.Channel,
                                pitchEvent.Pitch);
                            previewEvents.Add(newPitchEvent);
                        }
                        else if (midiEvent is TempoEvent tempoEvent)
                        {
                            // TempoEvent takes the tempo first and the time second, unlike the
                            // other constructors.
                            var newTempoEvent = new TempoEvent(
                                tempoEvent.MicrosecondsPerQuarterNote,
                                relativeTime);
                            previewEvents.Add(newTempoEvent);
                        }
                    }
                }
            }

            // セグメント終端（TotalTicks）で未終了ノートに補正NoteOffを追加
            foreach (var key in activeEndingNotes)
            {
                // Key 316 decodes to channel 2, note 60.
                int channel = key / 128;
                int note = key % 128;
                // The timer sends events whose time is <= the position, so these NoteOffs go out
                // in the same callback that reaches TotalTicks, before Stop.
                var noteOff = new NoteEvent(TotalTicks, channel, MidiCommandCode.NoteOff, note, 0);
                previewEvents.Add(noteOff);
            }

            // イベントを時間順にソート
            previewEvents = previewEvents.OrderBy(e => e.AbsoluteTime).ToList();
        }

        /// <summary>
        /// 再生開始
        /// </summary>
        public void Play()
        {
            lock (playbackLock)
            {
                // Play does nothing while already playing, before a segment is loaded, on an empty
                // segment, or without a device.
                if (isPlaying || previewEvents == null || previewEvents.Count == 0 || midiOut == null)
                    return;

                isPlaying = true;
            
                // 現在の位置から再生を開始するイベントインデックスを見つける
                currentEventIndex = 0;
                // Resumes at the first event whose time is not before the position, so events
                // exactly at the position are sent.
                while (currentEventIndex < previewEvents.Count && 
                       previewEvents[currentEventIndex].AbsoluteTime < currentTicks)
                {
                    currentEventIndex++;
                }

                // Resetting the reference time keeps paused time from being counted as elapsed.
                lastUpdateTime = DateTime.Now;
            
                // 再生タイマーを開始（より細かい間隔で更新）
                playbackTimer = new Timer(PlaybackCallback, null, 0, 5);
            }
        }

        /// <summary>
        /// 再生一時停止
        /// </summary>
        public void Pause()
        {
            lock (playbackLock)
            {
                if (!isPlaying)
                    return;

                // The flag is cleared before the timer is disposed, so a callback already waiting
                // on the lock sees it and returns without sending.
                isPlaying = false;
                playbackTimer?.Dispose();
                playbackTimer = null;

                // 再生中のノートをすべて停止
                StopAllNotes();
            }
        }

        /// <summary>
        /// 再生停止
        /// </summary>
        public void Stop()
        {
            // Pause takes the lock and releases it before the reset below takes it again; this
            // silences the notes first whether or not playback was running.
            Pause();
            lock (playbackLock)
            {
                currentTicks = 0;
                currentEventIndex = 0;
                microsecondsPerQuarterNote = segmentStartMicrosecondsPerQuarterNote;
            }
            // Raised outside the lock, so handlers do not run while it is held.
            PositionChanged?.Invoke(this, 0);
        }

        /// <summary>
        /// 指定位置に移動
        /// </summary>
        public void Seek(long position)
        {
            // Read without the lock. A playing seek pauses, moves and then plays again, so the
            // index search in Play starts from the new position.
            bool wasPlaying = isPlaying;
            if (wasPlaying)
                Pause();

            lock (playbackLock)
            {
                // A position of -50 becomes 0, and TotalTicks + 100 becomes TotalTicks.
                currentTicks = Math.Max(0, Math.Min(position, TotalTicks));
            
                // 新しい位置に対応するイベントインデックスを見つける
                currentEventIndex = 0;
                while (previewEvents != null && currentEventIndex < previewEvents.Count && 
                       previewEvents[currentEventIndex].AbsoluteTime < currentTicks)
                {
                    currentEventIndex++;
                }
            }

            PositionChanged?.Invoke(this, currentTicks);

            // Play starts a new timer and resets lastUpdateTime, so the time spent seeking is not
            // counted.
            if (wasPlaying)
                Play();
        }

        /// <summary>
        /// 再生タイマーコールバック
        /// </summary>
        private void PlaybackCallback(object state)
        {
            // This unlocked check skips the lock in the common stopped case; the check inside the
            // lock is the one that counts.
            if (!isPlaying)
                return;

            try
            {
                lock (playbackLock)
                {
                    // Pause or Stop may have run while this callback waited for the lock.
                    if (!isPlaying)
                        return;

                    // 経過時間に基づいてティック位置を進める
                    DateTime now = DateTime.Now;
                    double elapsedMs = (now - lastUpdateTime).TotalMilliseconds;

                    // ティック位置を更新
                    double ticksPerMs = (ticksPerQuarterNote * 1000000.0) / microsecondsPerQuarterNote / 1000.0;
                    // This converts milliseconds to whole ticks. Only the time of those ticks is
                    // consumed, so the fraction carries into the next callback. For example, 480 ticks
                    // per quarter at 500000 µs per quarter gives 0.96 ticks/ms, so a 5 ms callback
                    // adds 4 ticks and keeps about 0.83 ms for the next one.
                    long ticksToAdd = (long)(elapsedMs * ticksPerMs);
                    lastUpdateTime = lastUpdateTime.AddTicks((long)(ticksToAdd / ticksPerMs * TimeSpan.TicksPerMillisecond));
                    currentTicks += ticksToAdd;

                    // 現在の位置までのイベントを送信
                    while (currentEventIndex < previewEvents.Count &&
                           previewEvents[currentEventIndex].AbsoluteTime <= currentTicks)
                    {
                        var midiEvent = previewEvents[currentEventIndex];
                    
                        // Tempoイベントの場合は処理を更新
                        if (midiEvent is TempoEvent tempoEvent)
                        {
                            // The new tempo takes effect in the next callback's tick conversion;
                            // events already due in this pass are still sent.
                            microsecondsPerQuarterNote = tempoEvent.MicrosecondsPerQuarterNote;
                        }
                        else
                        {
                            SendMidiEvent(midiEvent);
                        }
                        currentEventIndex++;
                    }
                }

                // Raised after the lock is released; with the catch below, an exception from a
                // handler is swallowed and ends this callback.
                PositionChanged?.Invoke(this, currentTicks);

                // 再生終了チェック
                if (currentTicks >= TotalTicks)
                {
                    Stop();
                    PlaybackStopped?.Invoke(this, EventArgs.Empty);
                }
            }
            catch
            {
                // エラーは無視
            }
        }

        /// <summary>
        /// MIDIイベントを送信
        /// </summary>
        private void SendMidiEvent(MidiEvent midiEvent)
        {
            if (midiOut == null)
                return;

            try
            {
                // NoteOnEventの場合
                if (midiEvent is NoteOnEvent noteOn)
                {
                    // NoteOnEvent objects are only built for NoteOns with velocity above 0; only a
                    // note with positive velocity is recorded as sounding.
                    midiOut.Send(MidiMessage.StartNote(noteOn.NoteNumber, noteOn.Velocity, noteOn.Channel).RawData);
                    if (noteOn.Velocity > 0)
                        activeNotes.Add(noteOn.Channel * 128 + noteOn.NoteNumber);
                }
                // Polyphonic aftertouch is a NoteEvent too, but it leaves the note sounding.
                else if (midiEvent.CommandCode == MidiCommandCode.KeyAfterTouch)
                {
                    midiOut.Send(midiEvent.GetAsShortMessage());
                }
                // NoteEventの場合（NoteOffも含む）
                else if (midiEvent is NoteEvent noteEvent)
                {
                    // NoteOff events and zero-velocity NoteOns are both sent as a stop with
                    // velocity 0 and removed from the sounding set.
                    midiOut.Send(MidiMessage.StopNote(noteEvent.NoteNumber, 0, noteEvent.Channel).RawData);
                    activeNotes.Remove(noteEvent.Channel * 128 + noteEvent.NoteNumber);
                }
                // PatchChangeEventの場合
                else if (midiEvent is PatchChangeEvent patchEvent)
                {
                    midiOut.Send(MidiMessage.ChangePatch(patchEvent.Patch, patchEvent.Channel).RawData);
                }
                // ControlChangeEventの場合
                else if (midiEvent is ControlChangeEvent controlEvent)
                {
                    midiOut.Send(MidiMessage.ChangeControl(
                        (int)controlEvent.Controller, 
                        controlEvent.ControllerValue, 
                        controlEvent.Channel).RawData);
                }
                // PitchWheelChangeEventの場合
                else if (midiEvent is PitchWheelChangeEvent pitchEvent)
                {
                    midiOut.Send(pitchEvent.GetAsShortMessage());
                }
            }
            catch
            {
                // 送信エラーは無視
            }
        }

        /// <summary>
        /// すべてのノートを停止
        /// </summary>
        private void StopAllNotes()
        {
            if (midiOut == null)
                return;

            // Each recorded note is decoded from its key and stopped; a send failure on one note
            // does not prevent the rest.
            foreach (int noteInfo in activeNotes.ToList())
            {
                int channel = noteInfo / 128;
                int noteNumber = noteInfo % 128;
                
                try
                {
                    midiOut.Send(MidiMessage.StopNote(noteNumber, 0, channel).RawData);
                }
                catch
                {
                    // エラーは無視
                }
            }
            
            // Emptied even if some sends failed, so the set does not keep notes that may have been
            // stopped by the all-notes-off below.
            activeNotes.Clear();

            // 全チャンネルにオールノートオフを送信
            for (int channel = 1; channel <= 16; channel++)
            {
                try
                {
                    // This catches notes not recorded in activeNotes. MidiMessage numbers
                    // channels 1 to 16.
                    midiOut.Send(MidiMessage.ChangeControl((int)MidiController.AllNotesOff, 0, channel).RawData);
                }
                catch
                {
                    // エラーは無視
                }
            }
        }

        /// <summary>
        /// リソースを解放
        /// </summary>
        public void Dispose()
        {
            // Stop only silences notes through Pause when playback was running, so StopAllNotes
            // runs again to send all-notes-off in every case before the device is released.
            Stop();
            StopAllNotes();
            
            midiOut?.Dispose();
        }
    }
}
