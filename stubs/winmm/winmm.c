/* Stand-in for the Windows winmm waveOut device: plain replacement so the plugin runs; not the real winmm.
   Exports the six waveOut functions the plugin imports. Nothing is played: each buffer written is
   recorded as a line "voice=N samples=M peak=P\n" (N = handle slot, M = sample frames, P = peak
   absolute 16-bit sample), which stub_winmm_take hands to managed code. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

#define MMSYSERR_NOERROR 0u
#define MMSYSERR_ALLOCATED 4u
#define MMSYSERR_INVALHANDLE 5u
#define MMSYSERR_INVALPARAM 11u
#define WAVERR_BADFORMAT 32u
#define WAVERR_STILLPLAYING 33u
#define WAVERR_UNPREPARED 34u

#define WHDR_DONE 0x1u
#define WHDR_PREPARED 0x2u
#define WHDR_INQUEUE 0x10u

#define MAX_HANDLES 64

typedef struct {
    uint16_t wFormatTag;
    uint16_t nChannels;
    uint32_t nSamplesPerSec;
    uint32_t nAvgBytesPerSec;
    uint16_t nBlockAlign;
    uint16_t wBitsPerSample;
    uint16_t cbSize;
} WAVEFORMATEX;

/* 48 bytes with 64-bit pointers, as the plugin's WaveHeader marshals it. */
typedef struct wavehdr_tag {
    char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    struct wavehdr_tag *lpNext;
    uintptr_t reserved;
} WAVEHDR;

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static int open_slots[MAX_HANDLES];
static uint16_t slot_channels[MAX_HANDLES];
static char *records;
static size_t records_length;
static size_t records_capacity;

/* Handle = slot + 1, so 0 is never a valid handle. Caller holds gate. */
static int slot_of(intptr_t handle)
{
    intptr_t slot = handle - 1;
    if (slot < 0 || slot >= MAX_HANDLES || !open_slots[slot])
        return -1;
    return (int)slot;
}

/* slot_of under the gate, for the calls that only check the handle. */
static int open_slot(intptr_t handle)
{
    pthread_mutex_lock(&gate);
    int slot = slot_of(handle);
    pthread_mutex_unlock(&gate);
    return slot;
}

static void add_record(const char *line, size_t length)
{
    if (records_length + length > records_capacity) {
        size_t capacity = records_capacity ? records_capacity * 2 : 4096;
        while (capacity < records_length + length)
            capacity *= 2;
        char *grown = realloc(records, capacity);
        if (!grown)
            return;
        records = grown;
        records_capacity = capacity;
    }
    memcpy(records + records_length, line, length);
    records_length += length;
}

EXPORT uint32_t waveOutOpen(intptr_t *handle, uint32_t device_id, const WAVEFORMATEX *format,
    uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    (void)device_id; (void)callback; (void)instance; (void)flags;
    if (!handle || !format)
        return MMSYSERR_INVALPARAM;
    /* The stand-in device takes 16-bit PCM only. */
    if (format->wFormatTag != 1 || format->wBitsPerSample != 16 || format->nChannels < 1 ||
        format->nChannels > 2 || format->nSamplesPerSec == 0 ||
        format->nBlockAlign != format->nChannels * 2)
        return WAVERR_BADFORMAT;
    pthread_mutex_lock(&gate);
    for (int slot = 0; slot < MAX_HANDLES; slot++) {
        if (open_slots[slot])
            continue;
        open_slots[slot] = 1;
        slot_channels[slot] = format->nChannels;
        *handle = slot + 1;
        pthread_mutex_unlock(&gate);
        return MMSYSERR_NOERROR;
    }
    pthread_mutex_unlock(&gate);
    return MMSYSERR_ALLOCATED;
}

EXPORT uint32_t waveOutPrepareHeader(intptr_t handle, WAVEHDR *header, uint32_t size)
{
    int slot = open_slot(handle);
    if (slot < 0)
        return MMSYSERR_INVALHANDLE;
    if (!header || size < sizeof(WAVEHDR) || !header->lpData)
        return MMSYSERR_INVALPARAM;
    header->dwFlags |= WHDR_PREPARED;
    header->dwFlags &= ~(WHDR_DONE | WHDR_INQUEUE);
    return MMSYSERR_NOERROR;
}

EXPORT uint32_t waveOutWrite(intptr_t handle, WAVEHDR *header, uint32_t size)
{
    pthread_mutex_lock(&gate);
    int slot = slot_of(handle);
    if (slot < 0) {
        pthread_mutex_unlock(&gate);
        return MMSYSERR_INVALHANDLE;
    }
    if (!header || size < sizeof(WAVEHDR)) {
        pthread_mutex_unlock(&gate);
        return MMSYSERR_INVALPARAM;
    }
    if (!(header->dwFlags & WHDR_PREPARED)) {
        pthread_mutex_unlock(&gate);
        return WAVERR_UNPREPARED;
    }
    uint32_t count = header->dwBufferLength / 2;
    const int16_t *samples = (const int16_t *)header->lpData;
    int peak = 0;
    for (uint32_t i = 0; i < count; i++) {
        int value = samples[i] < 0 ? -(int)samples[i] : samples[i];
        if (value > peak)
            peak = value;
    }
    char line[96];
    int length = snprintf(line, sizeof line, "voice=%d samples=%u peak=%d\n",
        slot, count / slot_channels[slot], peak);
    add_record(line, (size_t)length);
    /* Nothing is played, so the buffer is finished at once. */
    header->dwFlags = (header->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    pthread_mutex_unlock(&gate);
    return MMSYSERR_NOERROR;
}

EXPORT uint32_t waveOutReset(intptr_t handle)
{
    int slot = open_slot(handle);
    return slot < 0 ? MMSYSERR_INVALHANDLE : MMSYSERR_NOERROR;
}

EXPORT uint32_t waveOutUnprepareHeader(intptr_t handle, WAVEHDR *header, uint32_t size)
{
    int slot = open_slot(handle);
    if (slot < 0)
        return MMSYSERR_INVALHANDLE;
    if (!header || size < sizeof(WAVEHDR))
        return MMSYSERR_INVALPARAM;
    if (header->dwFlags & WHDR_INQUEUE)
        return WAVERR_STILLPLAYING;
    header->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

EXPORT uint32_t waveOutClose(intptr_t handle)
{
    pthread_mutex_lock(&gate);
    int slot = slot_of(handle);
    if (slot >= 0)
        open_slots[slot] = 0;
    pthread_mutex_unlock(&gate);
    return slot < 0 ? MMSYSERR_INVALHANDLE : MMSYSERR_NOERROR;
}

/* Copies the whole record lines that fit into buffer and drops them from the store; lines that do
   not fit stay for the next call. Returns the bytes copied (no terminating NUL). With a null buffer
   or capacity <= 0 nothing is copied or dropped, and the pending byte count is returned. */
EXPORT int stub_winmm_take(char *buffer, int capacity)
{
    pthread_mutex_lock(&gate);
    if (!buffer || capacity <= 0) {
        int pending = (int)records_length;
        pthread_mutex_unlock(&gate);
        return pending;
    }
    size_t taken = 0;
    while (taken < records_length) {
        const char *end = memchr(records + taken, '\n', records_length - taken);
        size_t next = (size_t)(end - records) + 1;
        if (next > (size_t)capacity)
            break;
        taken = next;
    }
    memcpy(buffer, records, taken);
    memmove(records, records + taken, records_length - taken);
    records_length -= taken;
    pthread_mutex_unlock(&gate);
    return (int)taken;
}
