/* Stand-in for fwpuclnt.dll's engine-handle exports (FwpmEngineOpen0/FwpmEngineClose0), built as a Linux shared
   object so the [DllImport("fwpuclnt.dll")] declarations in the tunnel library resolve. Only local sessions are
   opened (the server name is not read); the providers, sublayers and filters behind a handle live in the managed
   in-memory engine. */
#include <stdint.h>
#include <stddef.h>
#include <pthread.h>

#define ERROR_SUCCESS 0u
#define ERROR_INVALID_HANDLE 6u
#define ERROR_INVALID_PARAMETER 87u
#define RPC_S_UNKNOWN_AUTHN_SERVICE 1747u
#define RPC_C_AUTHN_WINNT 10u
#define MAX_OPEN 1024

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static uintptr_t open_handles[MAX_OPEN];
static uintptr_t next_handle = 0x5F000;

uint32_t FwpmEngineOpen0(const uint16_t *serverName, uint32_t authnService, void *authIdentity,
                         const void *session, void **engineHandle)
{
    (void)serverName;
    (void)authIdentity;
    (void)session;
    if (engineHandle == NULL)
        return ERROR_INVALID_PARAMETER;
    *engineHandle = NULL;
    if (authnService != RPC_C_AUTHN_WINNT)
        return RPC_S_UNKNOWN_AUTHN_SERVICE;

    uint32_t result = ERROR_INVALID_HANDLE;
    pthread_mutex_lock(&gate);
    for (int i = 0; i < MAX_OPEN; i++)
    {
        if (open_handles[i] == 0)
        {
            next_handle += 4;
            open_handles[i] = next_handle;
            *engineHandle = (void *)next_handle;
            result = ERROR_SUCCESS;
            break;
        }
    }
    pthread_mutex_unlock(&gate);
    return result;
}

uint32_t FwpmEngineClose0(void *engineHandle)
{
    uint32_t result = ERROR_INVALID_HANDLE;
    pthread_mutex_lock(&gate);
    for (int i = 0; i < MAX_OPEN; i++)
    {
        if (engineHandle != NULL && open_handles[i] == (uintptr_t)engineHandle)
        {
            open_handles[i] = 0;
            result = ERROR_SUCCESS;
            break;
        }
    }
    pthread_mutex_unlock(&gate);
    return result;
}

/* Not an fwpuclnt export: lets the managed engine refuse calls made on a handle that was never opened or is closed. */
int32_t StandInEngineIsOpen(void *engineHandle)
{
    int32_t open = 0;
    pthread_mutex_lock(&gate);
    for (int i = 0; i < MAX_OPEN; i++)
    {
        if (engineHandle != NULL && open_handles[i] == (uintptr_t)engineHandle)
        {
            open = 1;
            break;
        }
    }
    pthread_mutex_unlock(&gate);
    return open;
}
