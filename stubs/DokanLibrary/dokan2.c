/*
 * Stand-in for the Dokan driver's user-mode library (dokan2.dll), which cannot be had here (the driver is Windows
 * kernel code). It exports only the functions that DokanNet 2.3.0.3 calls on the program's path, with the calling
 * shapes of its P/Invokes, and does the library's own bookkeeping: init and shutdown, one instance per created file
 * system with its mount point, is-running, wait-until-closed (blocking, or a registered wait that is told when the
 * instance closes or its time runs out), close handle, remove mount point, the change notifications and the versions. There is no file system behind it and it makes no callbacks (not even Mounted): stubs/DokanDriver
 * is the example that plays those. Built as a shared object under the name that DokanNet and the drive's probe load:
 *
 *     gcc -shared -fPIC -Wl,-soname,dokan2.dll -o stubs/DokanLibrary/dokan2.dll stubs/DokanLibrary/dokan2.c -lpthread
 *
 * and found through LD_LIBRARY_PATH=stubs/DokanLibrary.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

typedef int32_t BOOL;
typedef uint16_t WCHAR;

enum
{
    DOKAN_SUCCESS = 0,
    DOKAN_ERROR = -1,
    DOKAN_MOUNT_ERROR = -5,
    DOKAN_MOUNT_POINT_ERROR = -6,
    DOKAN_VERSION_ERROR = -7
};

enum { DOKAN_MINIMUM_VERSION = 200, DOKAN_LIBRARY_VERSION = 230, DOKAN_DRIVER_VERSION = 230 };
enum { WAIT_OBJECT_0 = 0, WAIT_TIMEOUT = 0x102 };
#define INFINITE 0xFFFFFFFFu

/* DOKAN_OPTIONS as DokanNet lays it out (Sequential, Pack = 4, UTF-16 strings); only the head is read. */
#pragma pack(push, 4)
typedef struct
{
    uint16_t Version;
    uint8_t SingleThread;
    uint32_t Options;
    uint64_t GlobalContext;
    const WCHAR* MountPoint;
    const WCHAR* UNCName;
    uint32_t Timeout;
} DOKAN_OPTIONS_HEAD;
#pragma pack(pop)

typedef struct Instance
{
    struct Instance* next;
    WCHAR* mount_point;
    int running;
} Instance;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t closed = PTHREAD_COND_INITIALIZER;
static int initialized;
static Instance* instances;

static WCHAR fold(WCHAR c) { return c >= 'a' && c <= 'z' ? (WCHAR)(c - 'a' + 'A') : c; }

/* "T:", "T:\" and "t:\" name the same mount point. */
static int same_mount_point(const WCHAR* a, const WCHAR* b)
{
    for (; *a && *b; a++, b++)
        if (fold(*a) != fold(*b))
            return 0;
    return (*a == 0 || (*a == '\\' && a[1] == 0)) && (*b == 0 || (*b == '\\' && b[1] == 0));
}

static WCHAR* copy(const WCHAR* s)
{
    size_t n = 0;
    while (s[n])
        n++;
    WCHAR* c = malloc((n + 1) * sizeof(WCHAR));
    if (c)
        for (size_t i = 0; i <= n; i++)
            c[i] = s[i];
    return c;
}

/* Caller holds the lock. */
static Instance* find(void* handle)
{
    for (Instance* i = instances; i; i = i->next)
        if (i == handle)
            return i;
    return NULL;
}

static void stop(Instance* instance)
{
    instance->running = 0;
    pthread_cond_broadcast(&closed);
}

void DokanInit(void)
{
    pthread_mutex_lock(&lock);
    initialized = 1;
    pthread_mutex_unlock(&lock);
}

void DokanShutdown(void)
{
    pthread_mutex_lock(&lock);
    initialized = 0;
    pthread_mutex_unlock(&lock);
}

uint32_t DokanVersion(void) { return DOKAN_LIBRARY_VERSION; }

uint32_t DokanDriverVersion(void) { return DOKAN_DRIVER_VERSION; }

int32_t DokanCreateFileSystem(const DOKAN_OPTIONS_HEAD* options, const void* operations, void** handle)
{
    *handle = NULL;
    if (!options || !operations)
        return DOKAN_ERROR;
    if (options->Version < DOKAN_MINIMUM_VERSION)
        return DOKAN_VERSION_ERROR;
    if (!options->MountPoint || !options->MountPoint[0])
        return DOKAN_MOUNT_POINT_ERROR;

    pthread_mutex_lock(&lock);
    int status = DOKAN_SUCCESS;
    if (!initialized)
        status = DOKAN_ERROR;
    for (Instance* i = instances; status == DOKAN_SUCCESS && i; i = i->next)
        if (i->running && same_mount_point(i->mount_point, options->MountPoint))
            status = DOKAN_MOUNT_ERROR;

    Instance* instance = status == DOKAN_SUCCESS ? calloc(1, sizeof(Instance)) : NULL;
    if (status == DOKAN_SUCCESS && (!instance || !(instance->mount_point = copy(options->MountPoint))))
    {
        free(instance);
        status = DOKAN_ERROR;
    }
    else if (instance)
    {
        instance->running = 1;
        instance->next = instances;
        instances = instance;
        *handle = instance;
    }
    pthread_mutex_unlock(&lock);
    return status;
}

BOOL DokanIsFileSystemRunning(void* handle)
{
    pthread_mutex_lock(&lock);
    Instance* instance = find(handle);
    BOOL running = instance && instance->running;
    pthread_mutex_unlock(&lock);
    return running;
}

/* Waits until the instance is closed, the time runs out, or the wait is cancelled (when cancelled is given). */
static uint32_t wait_closed(void* handle, uint32_t milliseconds, const int* cancelled)
{
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += milliseconds / 1000;
    deadline.tv_nsec += (long)(milliseconds % 1000) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L)
    {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000L;
    }

    pthread_mutex_lock(&lock);
    Instance* instance;
    int waited = 0;
    while ((instance = find(handle)) && instance->running && waited != ETIMEDOUT && !(cancelled && *cancelled))
        waited = milliseconds == INFINITE
            ? pthread_cond_wait(&closed, &lock)
            : pthread_cond_timedwait(&closed, &lock, &deadline);
    uint32_t result = instance && instance->running ? WAIT_TIMEOUT : WAIT_OBJECT_0;
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t DokanWaitForFileSystemClosed(void* handle, uint32_t milliseconds)
{
    return wait_closed(handle, milliseconds, NULL);
}

typedef void (*WaitCallback)(void* context, int32_t timed_out);

typedef struct
{
    void* handle;
    uint32_t milliseconds;
    WaitCallback callback;
    void* context;
    int cancelled;
    int references; /* the waiting thread's and the registration's */
} Wait;

static void release(Wait* wait)
{
    pthread_mutex_lock(&lock);
    int last = --wait->references == 0;
    pthread_mutex_unlock(&lock);
    if (last)
        free(wait);
}

static void* wait_thread(void* argument)
{
    Wait* wait = argument;
    int timed_out = wait_closed(wait->handle, wait->milliseconds, &wait->cancelled) == WAIT_TIMEOUT;
    pthread_mutex_lock(&lock);
    int cancelled = wait->cancelled;
    pthread_mutex_unlock(&lock);
    if (!cancelled)
        wait->callback(wait->context, timed_out);
    release(wait);
    return NULL;
}

/* Calls back once, on a thread of its own, when the instance has closed or the time has run out. */
BOOL DokanRegisterWaitForFileSystemClosed(void* handle, void** wait_handle, WaitCallback callback, void* context,
    uint32_t milliseconds)
{
    *wait_handle = NULL;
    Wait* wait = calloc(1, sizeof(Wait));
    if (!wait || !callback)
    {
        free(wait);
        return 0;
    }
    *wait = (Wait){ handle, milliseconds, callback, context, 0, 2 };
    pthread_t thread;
    if (pthread_create(&thread, NULL, wait_thread, wait) != 0)
    {
        free(wait);
        return 0;
    }
    pthread_detach(thread);
    *wait_handle = wait;
    return 1;
}

/* A wait that has not called back yet never will. The callback may itself unregister, so nothing is joined. */
BOOL DokanUnregisterWaitForFileSystemClosed(void* wait_handle, BOOL wait_for_callbacks)
{
    (void)wait_for_callbacks;
    Wait* wait = wait_handle;
    if (!wait)
        return 0;
    pthread_mutex_lock(&lock);
    wait->cancelled = 1;
    pthread_cond_broadcast(&closed);
    pthread_mutex_unlock(&lock);
    release(wait);
    return 1;
}

/* Unmounts the instance (if it still runs) and forgets it. */
void DokanCloseHandle(void* handle)
{
    pthread_mutex_lock(&lock);
    for (Instance** link = &instances; *link; link = &(*link)->next)
    {
        if (*link != handle)
            continue;
        Instance* instance = *link;
        stop(instance);
        *link = instance->next;
        free(instance->mount_point);
        free(instance);
        break;
    }
    pthread_mutex_unlock(&lock);
}

BOOL DokanRemoveMountPoint(const WCHAR* mount_point)
{
    BOOL removed = 0;
    pthread_mutex_lock(&lock);
    for (Instance* i = instances; mount_point && i; i = i->next)
    {
        if (i->running && same_mount_point(i->mount_point, mount_point))
        {
            stop(i);
            removed = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return removed;
}

/* A notification is taken while its instance is mounted; there is no Explorer to hand it to. */
static BOOL notify(void* handle, const WCHAR* path)
{
    return path && DokanIsFileSystemRunning(handle);
}

BOOL DokanNotifyCreate(void* handle, const WCHAR* path, BOOL is_directory)
{
    (void)is_directory;
    return notify(handle, path);
}

BOOL DokanNotifyDelete(void* handle, const WCHAR* path, BOOL is_directory)
{
    (void)is_directory;
    return notify(handle, path);
}

BOOL DokanNotifyUpdate(void* handle, const WCHAR* path) { return notify(handle, path); }

BOOL DokanNotifyXAttrUpdate(void* handle, const WCHAR* path) { return notify(handle, path); }

BOOL DokanNotifyRename(void* handle, const WCHAR* old_path, const WCHAR* new_path, BOOL is_directory,
    BOOL is_in_same_directory)
{
    (void)is_directory;
    (void)is_in_same_directory;
    return new_path && notify(handle, old_path);
}
