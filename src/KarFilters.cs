/*
 * Removes chord annotations marked with a percent sign from karaoke lyric text, and defines the
 * record for a lyric at a tick. StripChordPercents copies ordinary characters and, at each '%',
 * tests the following token against RxChordCore; chords are dropped with their markers, and any
 * other '%' is kept.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace MidiMedleyMaker
{
    internal static class KarFilters
    {
        /// <summary>
        /// Accepts a note letter or solfège syllable, optional sharp or flat, optional quality, up
        /// to two digits and an optional extension, such as C#m7, Fmaj7 or SOLsus4; case is ignored
        /// and the whole token must match.
        /// </summary>
        private static readonly Regex RxChordCore = new Regex(
            @"^(?:DO|RE|MI|FA|SOL|LA|SI|C|D|E|F|G|A|B|H)(?:#|b)?(?:maj|min|m|M|\+|\-|dim|aug|sus[24]?)?(?:\d{0,2})?(?:\+|add\d+|dim|aug|sus[24]?)?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static string StripChordPercents(string input)
        {
            if (string.IsNullOrEmpty(input)) return input ?? string.Empty;
            var sb = new StringBuilder(input.Length);
            int i = 0;
            while (i < input.Length)
            {
                char ch = input[i];
                if (ch == '%')
                {
                    int closeIdx = input.IndexOf('%', i + 1);
                    // Paired form, where a closing '%' is at most 24 characters away with
                    // something between: "%A-%la" becomes "la", since "A-" is read as "Am".
                    if (closeIdx > i + 1 && (closeIdx - (i + 1)) <= 24)
                    {
                        string token = input.Substring(i + 1, closeIdx - (i + 1)).Trim();
                        string core = token.Replace("-", "m");
                        if (RxChordCore.IsMatch(core))
                        {
                            i = closeIdx + 1;
                            continue;
                        }
                        else
                        {
                            // Only the opening '%' is copied, and scanning resumes right after it,
                            // so the closing '%' is later tested as an opener.
                            sb.Append('%');
                            i++;
                            continue;
                        }
                    }
                    else
                    {
                        // Unpaired form, also reached for "%%": the chord runs up to whitespace,
                        // punctuation, a bracket, a slash or a quote, so "%G7 yes" becomes " yes".
                        int j = i + 1;
                        while (j < input.Length && !char.IsWhiteSpace(input[j]) && "%.,;:!?)(][{}<>\\\\/\\\"'".IndexOf(input[j]) == -1)
                            j++;
                        string chordGuess = input.Substring(i + 1, j - (i + 1)).Trim();
                        string core = chordGuess.Replace("-", "m");
                        if (chordGuess.Length > 0 && chordGuess.Length <= 12 && RxChordCore.IsMatch(core))
                        {
                            i = j;
                            continue;
                        }
                        else
                        {
                            sb.Append('%');
                            i++;
                            continue;
                        }
                    }
                }
                else
                {
                    sb.Append(ch);
                    i++;
                }
            }
            return sb.ToString();
        }
    }

    public class LyricEvent
    {
        public long AbsoluteTime { get; set; }
        public string Text { get; set; } = "";
        public int Track { get; set; }
    }
}
