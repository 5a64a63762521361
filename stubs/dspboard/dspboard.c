/*
 * Stand-in for the DSP board and its Windows driver (a device): the kernel32 calls that DSDriverLocal makes,
 * CreateFileW, DeviceIoControl, CloseHandle and CancelIoEx, reached through RemoteCommunication.dll.config.
 * One board a process, under the name \\.\Amadspdriver0: data and program memory for each module, a fixed
 * machine config, and a sync message every SYNC_INTERVAL_MS that GET_MESSAGE waits for.
 */
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <time.h>

#define BOARD_NAME "\\\\.\\Amadspdriver0"
#define MODULES 4
#define MEMORY_WORDS 0x4000
#define SYNC_INTERVAL_MS 200
#define MESSAGE_WORDS 7
#define MAX_HANDLES 64

/* the control codes of RemoteCommunication's AM_CONST */
#define CTL(n) (0x80002000u + 4u * (n))
#define INITIALIZE_HARDWARE CTL(0)
#define GET_MACHINE_CONFIG CTL(1)
#define GET_MESSAGE CTL(2)
#define DSP_READ_DM CTL(3)
#define DSP_WRITE_DM CTL(4)
#define DSP_READ_PM CTL(5)
#define DSP_WRITE_PM CTL(6)

typedef int32_t BOOL;
typedef intptr_t HANDLE;
#define INVALID_HANDLE_VALUE ((HANDLE)-1)

/* the input of a memory order, as DSDriverLocal packs it */
#pragma pack(push, 1)
struct order { int32_t address; int16_t size; int16_t module; int16_t words[]; };
#pragma pack(pop)

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static int16_t data_memory[MODULES][MEMORY_WORDS];
static int16_t program_memory[MODULES][MEMORY_WORDS];
static const int16_t machine_config[16] = { MODULES, MEMORY_WORDS, MEMORY_WORDS, SYNC_INTERVAL_MS };
static struct { int open; unsigned cancels; } handles[MAX_HANDLES];

static int64_t now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_REALTIME, &t);
    return (int64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

HANDLE CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template_file)
{
    size_t i = 0;
    while (BOARD_NAME[i] && name[i] == (uint16_t)BOARD_NAME[i])
        i++;
    if (BOARD_NAME[i] || name[i])
        return INVALID_HANDLE_VALUE;
    pthread_mutex_lock(&lock);
    for (i = 0; i < MAX_HANDLES && handles[i].open; i++)
        ;
    if (i < MAX_HANDLES)
        handles[i].open = 1;
    pthread_mutex_unlock(&lock);
    return i < MAX_HANDLES ? (HANDLE)(i + 1) : INVALID_HANDLE_VALUE;
}

static int valid(HANDLE h)
{
    return h >= 1 && h <= MAX_HANDLES && handles[h - 1].open;
}

/* the words of a memory order on one module, or NULL when the order is out of range */
static int16_t *memory_words(int16_t memory[][MEMORY_WORDS], const struct order *o, uint32_t insize)
{
    if (insize < sizeof *o || o->module < 0 || o->module >= MODULES || o->address < 0 || o->size < 0 || (int64_t)o->address + o->size > MEMORY_WORDS)
        return NULL;
    return memory[o->module] + o->address;
}

static BOOL wait_for_message(HANDLE h, int16_t *out, uint32_t outsize, uint32_t *returned)
{
    unsigned cancels = handles[h - 1].cancels;
    int64_t tick = now_ms() / SYNC_INTERVAL_MS + 1;
    struct timespec until = { (time_t)(tick * SYNC_INTERVAL_MS / 1000), (long)(tick * SYNC_INTERVAL_MS % 1000) * 1000000 };
    if (outsize < MESSAGE_WORDS * sizeof(int16_t))
        return 0;
    while (now_ms() < tick * SYNC_INTERVAL_MS) {
        if (handles[h - 1].cancels != cancels || !handles[h - 1].open)
            return 0;
        pthread_cond_timedwait(&changed, &lock, &until);
    }
    memset(out, 0, MESSAGE_WORDS * sizeof(int16_t));
    out[0] = (int16_t)tick;
    out[1] = (int16_t)(tick >> 16);
    *returned = MESSAGE_WORDS * sizeof(int16_t);
    return 1;
}

BOOL DeviceIoControl(HANDLE h, uint32_t code, void *in, uint32_t insize, void *out, uint32_t outsize, uint32_t *returned, void *overlapped)
{
    const struct order *o = in;
    int16_t *words = NULL;
    BOOL done = 0;
    pthread_mutex_lock(&lock);
    *returned = 0;
    if (valid(h)) {
        switch (code) {
        case INITIALIZE_HARDWARE:
            memset(data_memory, 0, sizeof data_memory);
            memset(program_memory, 0, sizeof program_memory);
            done = 1;
            break;
        case GET_MACHINE_CONFIG:
            if (outsize >= sizeof machine_config) {
                memcpy(out, machine_config, sizeof machine_config);
                *returned = sizeof machine_config;
                done = 1;
            }
            break;
        case GET_MESSAGE:
            done = wait_for_message(h, out, outsize, returned);
            break;
        case DSP_READ_DM:
        case DSP_READ_PM:
            words = memory_words(code == DSP_READ_DM ? data_memory : program_memory, o, insize);
            if (words && outsize >= o->size * sizeof(int16_t)) {
                memcpy(out, words, o->size * sizeof(int16_t));
                *returned = o->size * sizeof(int16_t);
                done = 1;
            }
            break;
        case DSP_WRITE_DM:
        case DSP_WRITE_PM:
            words = memory_words(code == DSP_WRITE_DM ? data_memory : program_memory, o, insize);
            if (words && insize >= sizeof *o + o->size * sizeof(int16_t)) {
                memcpy(words, o->words, o->size * sizeof(int16_t));
                done = 1;
            }
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return done;
}

BOOL CancelIoEx(HANDLE h, void *overlapped)
{
    pthread_mutex_lock(&lock);
    if (valid(h))
        handles[h - 1].cancels++;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return valid(h);
}

BOOL CloseHandle(HANDLE h)
{
    BOOL done;
    pthread_mutex_lock(&lock);
    done = valid(h);
    if (done)
        handles[h - 1].open = 0;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return done;
}
