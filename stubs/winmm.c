/*
 * Stand-in for Windows' winmm.dll MIDI output device, for running under Mono where winmm.dll
 * does not exist. It is not a synthesizer: it only records what the device receives, one line
 * per call, appended to the file named by MIDI_OUT_LOG, or written to standard output when that
 * variable is unset. Only the calls that NAudio's MidiOut makes here are provided.
 * Built with: gcc -shared -fPIC -o libwinmm.so winmm.c
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define MMSYSERR_NOERROR 0

static void record(const char *format, ...)
{
    const char *path = getenv("MIDI_OUT_LOG");
    FILE *out = (path != NULL && path[0] != '\0') ? fopen(path, "a") : stdout;
    if (out == NULL)
        return;
    va_list args;
    va_start(args, format);
    vfprintf(out, format, args);
    va_end(args);
    fputc('\n', out);
    if (out == stdout)
        fflush(out);
    else
        fclose(out);
}

unsigned int midiOutOpen(void **handle, uintptr_t deviceId, void *callback, uintptr_t instance, uint32_t flags)
{
    (void)callback;
    (void)instance;
    (void)flags;
    /* The handle is the device number plus one, so it is never null. */
    *handle = (void *)(deviceId + 1);
    record("midiOutOpen %u", (unsigned int)deviceId);
    return MMSYSERR_NOERROR;
}

unsigned int midiOutShortMsg(void *handle, uint32_t message)
{
    (void)handle;
    /* The status byte is the lowest byte, followed by the two data bytes. */
    record("midiOutShortMsg %02X %02X %02X",
        message & 0xFF, (message >> 8) & 0xFF, (message >> 16) & 0xFF);
    return MMSYSERR_NOERROR;
}

unsigned int midiOutClose(void *handle)
{
    (void)handle;
    record("midiOutClose");
    return MMSYSERR_NOERROR;
}
