/*
 * Stand-in for Telririx.Unit.GptLib.dll (built as libTelririx.Unit.GptLib.so), the library that
 * the shell's GptLib calls to start GPT's integration library and read its state and the
 * requests it hands the machine. It passes each call on to the integration library's stand-in,
 * libgptGmIntegrationDll.so beside it, which keeps the GPT system (see its file); without that
 * library every call fails with GPT_GMI_STATUS_NO_CONNECTION.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

#define STATUS_NO_CONNECTION 1002

/* Buffer sizes as the shell's GptLib gives them, each with room for the terminating null. */
#define BT_MAC_ADDRESS_SIZE (18 + 1)
#define QR_CODE_URL_SIZE (100 + 1)
#define REGISTER_DETAILS_SIZE (2048 + 1)
#define REGISTER_MESSAGE_SIZE (4096 + 1)
#define REGISTER_COMPLETION_DETAILS_SIZE (2048 + 1)

/* The integration library's function name, from the library beside this one. */
static void *integration(const char *name)
{
    static void *library;
    if (!library) {
        Dl_info info;
        char path[4096];
        char *slash;
        if (!dladdr((void *)integration, &info) || !info.dli_fname)
            return NULL;
        snprintf(path, sizeof path, "%s", info.dli_fname);
        slash = strrchr(path, '/');
        snprintf(slash ? slash + 1 : path, sizeof path - (size_t)(slash ? slash + 1 - path : 0), "%s", "libgptGmIntegrationDll.so");
        library = dlopen(path, RTLD_NOW);
    }
    return library ? dlsym(library, name) : NULL;
}

EXPORT int32_t GptLibInitialise(const char *staticDirectory, const char *dynamicDirectory, const char *tempDirectory, int32_t logLevel)
{
    int32_t (*f)(const char *, const char *, const char *, int32_t) = integration("gmInitialise");
    return f ? f(staticDirectory, dynamicDirectory, tempDirectory, logLevel) : STATUS_NO_CONNECTION;
}

EXPORT int32_t GptLibGetStatus(char *bluetoothMacAddress, char *qrCodeUrl, int32_t *isGptRegistered, int32_t *pendingRequestType)
{
    int32_t (*f)(char *, int32_t, char *, int32_t, int32_t *, int32_t *) = integration("gmGetGptSystemStatus");
    return f ? f(bluetoothMacAddress, BT_MAC_ADDRESS_SIZE, qrCodeUrl, QR_CODE_URL_SIZE, isGptRegistered, pendingRequestType) : STATUS_NO_CONNECTION;
}

EXPORT int32_t GptLibGetPendingGptRequest(int32_t *pendingRequestType)
{
    int32_t (*f)(int32_t *) = integration("gmGetPendingGptRequest");
    return f ? f(pendingRequestType) : STATUS_NO_CONNECTION;
}

EXPORT int32_t GptLibGetGptDepositRequest(int32_t *depositAmount, int32_t *pendingRequestType)
{
    int32_t (*f)(int32_t *, int32_t *) = integration("gmGetGptDepositRequest");
    return f ? f(depositAmount, pendingRequestType) : STATUS_NO_CONNECTION;
}

EXPORT int32_t GptLibGetRegisterResponse(char *registerDetailsBuffer, char *registerMessageBuffer, int32_t *pendingRequestType)
{
    int32_t (*f)(char *, int32_t, char *, int32_t, int32_t *) = integration("gmGetGptRegisterResponse");
    return f ? f(registerDetailsBuffer, REGISTER_DETAILS_SIZE, registerMessageBuffer, REGISTER_MESSAGE_SIZE, pendingRequestType) : STATUS_NO_CONNECTION;
}

EXPORT int32_t GptLibGetRegisterCompletionResponse(char *registerCompletionDetailsBuffer, int32_t *pendingRequestType)
{
    int32_t (*f)(char *, int32_t, int32_t *) = integration("gmGetGptRegisterCompletionResponse");
    return f ? f(registerCompletionDetailsBuffer, REGISTER_COMPLETION_DETAILS_SIZE, pendingRequestType) : STATUS_NO_CONNECTION;
}
