/*
 * Stand-in for GPT's integration library (gptGmIntegrationDll.dll; built as
 * libgptGmIntegrationDll.so), which the shell's GptLib declares for the GPT SSU cashless
 * controller, and behind it the GPT system: the machine's registration with GPT, the fund type the
 * machine takes, and the player's GPT account, which deposits e-money to the machine and takes
 * its payouts. The shell's other GPT library, Telririx.Unit.GptLib (its stand-in is beside this
 * one), reaches the same state through the gm* functions below that GptLib does not declare.
 *
 * The library hands the machine requests, one at a time (the request pending): a deposit, the
 * fund type, the register message to send to the manufacturer API (gpt-mapi.exe) and the
 * completion of a registration. A registration starts with gmRegister and its tokens; the
 * manufacturer API's completion message goes to gmRegisterCompletion, which registers the machine
 * when the message answers that registration. The registration is kept in the library's dynamic
 * directory (gpt-registration), so it survives a restart; gmResetRequest forgets it.
 *
 * Events come from the shared feed (see ../common/feed.h), one per line:
 *   gpt account <pence>     what the player's GPT account holds
 *   gpt deposit <pence>     the player deposits that much from the account to the machine; taken
 *                           while the machine is registered, takes electronic funds and the
 *                           account holds it
 *   gpt cashout             the player asks the registered machine to pay everything out
 *                           (payout all); what it reports paying goes to the account
 * What the GPT system does goes to devices.out, each line starting "gpt:".
 */
#include <pthread.h>
#include <stdint.h>
#include <sys/time.h>
#include "../common/feed.h"

#define EXPORT __attribute__((visibility("default")))
#define DEVICE "gpt"

enum {
    STATUS_SUCCESS = 0, STATUS_FAIL = 1000, STATUS_INVALID_VALUE = 1005, STATUS_WRONG_REQUEST_TYPE = 1006
};

enum {
    REQUEST_NONE = 0, REQUEST_DEPOSIT = 1, REQUEST_BALANCE = 2, REQUEST_PAYOUT_ALL = 3, REQUEST_METER_VALUES = 4,
    REQUEST_STORE = 5, REQUEST_RETRIEVE = 6, REQUEST_PLAYER_CONNECTED = 7, REQUEST_PLAYER_DISCONNECTED = 8,
    REQUEST_FUND_TYPE = 9, RESPONSE_REGISTER_MESSAGE = 10, RESPONSE_REGISTER_COMPLETION = 11
};

/* Structures as the shell's GptLib lays them out. */
typedef struct { int32_t subsystem, integrationApi, integrationDll; } VERSIONS;
typedef struct { int32_t paymentDelta, creditDelta, playVtpDelta; } METER_VALUES;
typedef struct { int32_t itemIdentifier; uint8_t itemBuffer[16]; } SECURE_STORE_ITEM16;

#define QUEUE 64
#define TOKEN 256

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char registrationFile[1024];
static char btMacAddress[18];

/* The machine's registration, and the one in progress */
static int registered;
static char asset[TOKEN], machineType[TOKEN], operatorToken[TOKEN];
static int registering;
static char newAsset[TOKEN], newMachineType[TOKEN], newOperator[TOKEN];
static unsigned long long requestTimeStamp;
static char registerMessage[4097], registerDetails[2049], completionDetails[2049];

/* The fund type the machine takes (1 electronic), and the player's account */
static int electronic;
static int account, depositHeld;

/* Requests pending, first one first; deposits pending, in the same order */
static int queue[QUEUE], queued;
static int deposits[QUEUE], depositsQueued;

static void push(int request)
{
    if (queued < QUEUE)
        queue[queued++] = request;
}

static int front(void)
{
    return queued > 0 ? queue[0] : REQUEST_NONE;
}

/* Takes the request answered off the queue; the next one is pending. */
static void pop(int32_t *pending)
{
    if (queued > 0) {
        memmove(queue, queue + 1, (size_t)(queued - 1) * sizeof queue[0]);
        queued--;
    }
    if (pending)
        *pending = front();
}

static void deposit(int amount)
{
    if (!registered || !electronic || amount <= 0 || amount > account || depositsQueued >= QUEUE) {
        feed_log(DEVICE, "deposit %d refused (%s, account holds %d)", amount,
                 !registered ? "not registered" : !electronic ? "the machine takes cash" : "account short", account);
        return;
    }
    account -= amount;
    deposits[depositsQueued++] = amount;
    push(REQUEST_DEPOSIT);
    feed_log(DEVICE, "deposit %d requested (account holds %d)", amount, account);
}

static void handle(int argc, char **argv)
{
    if (argc == 3 && strcmp(argv[0], "gpt") == 0 && strcmp(argv[1], "account") == 0) {
        account = atoi(argv[2]);
        feed_log(DEVICE, "account holds %d", account);
    } else if (argc == 3 && strcmp(argv[0], "gpt") == 0 && strcmp(argv[1], "deposit") == 0) {
        deposit(atoi(argv[2]));
    } else if (argc == 2 && strcmp(argv[0], "gpt") == 0 && strcmp(argv[1], "cashout") == 0) {
        if (registered)
            push(REQUEST_PAYOUT_ALL);
        feed_log(DEVICE, "cash-out %s", registered ? "requested" : "refused (not registered)");
    }
}

static void enter(void)
{
    pthread_mutex_lock(&lock);
    feed_poll(handle);
}

static void leave(void)
{
    pthread_mutex_unlock(&lock);
}

/* Writes s as a JSON string into out. */
static void json_string(char *out, size_t size, const char *s)
{
    size_t n = 0;
    if (size < 3)
        return;
    out[n++] = '"';
    for (; *s && n + 3 < size; s++) {
        if (*s == '"' || *s == '\\')
            out[n++] = '\\';
        out[n++] = (unsigned char)*s < ' ' ? ' ' : *s;
    }
    out[n++] = '"';
    out[n] = 0;
}

/* The value of the field name in the JSON object json, a string unquoted; empty when absent. */
static void json_field(const char *json, const char *name, char *out, size_t size)
{
    char key[TOKEN + 4];
    const char *p;
    size_t n = 0;

    out[0] = 0;
    snprintf(key, sizeof key, "\"%s\"", name);
    p = json ? strstr(json, key) : NULL;
    if (!p)
        return;
    p += strlen(key);
    while (*p == ' ' || *p == '\n' || *p == '\r' || *p == '\t' || *p == ':')
        p++;
    if (*p == '"') {
        for (p++; *p && *p != '"' && n + 1 < size; p++) {
            if (*p == '\\' && p[1])
                p++;
            out[n++] = *p;
        }
    } else {
        for (; *p && *p != ',' && *p != '}' && *p != ' ' && *p != '\n' && *p != '\r' && n + 1 < size; p++)
            out[n++] = *p;
    }
    out[n] = 0;
}

static void save_registration(void)
{
    FILE *f;
    if (!registered) {
        remove(registrationFile);
        return;
    }
    f = fopen(registrationFile, "w");
    if (!f)
        return;
    fprintf(f, "%s\n%s\n%s\n", asset, machineType, operatorToken);
    fclose(f);
}

static void read_line(FILE *f, char *out, size_t size)
{
    size_t n;
    out[0] = 0;
    if (!fgets(out, (int)size, f))
        return;
    n = strlen(out);
    while (n > 0 && (out[n - 1] == '\n' || out[n - 1] == '\r'))
        out[--n] = 0;
}

/* Functions of the library that the Telririx GptLib wrapper calls */

EXPORT int32_t gmInitialise(const char *staticDirectory, const char *dynamicDirectory, const char *tempDirectory, int32_t logLevel)
{
    unsigned long hash = 5381;
    const char *c;
    FILE *f;

    enter();
    snprintf(registrationFile, sizeof registrationFile, "%s/gpt-registration", dynamicDirectory ? dynamicDirectory : ".");
    for (c = registrationFile; *c; c++)
        hash = hash * 33 + (unsigned char)*c;
    snprintf(btMacAddress, sizeof btMacAddress, "02:%02lX:%02lX:%02lX:%02lX:%02lX",
             (hash >> 32) & 0xFF, (hash >> 24) & 0xFF, (hash >> 16) & 0xFF, (hash >> 8) & 0xFF, hash & 0xFF);
    queued = depositsQueued = registering = registered = electronic = 0;
    account += depositHeld;
    depositHeld = 0;
    f = fopen(registrationFile, "r");
    if (f) {
        read_line(f, asset, sizeof asset);
        read_line(f, machineType, sizeof machineType);
        read_line(f, operatorToken, sizeof operatorToken);
        fclose(f);
        registered = asset[0] != 0;
    }
    /* A registered machine is asked which funds it takes. */
    if (registered)
        push(REQUEST_FUND_TYPE);
    feed_log(DEVICE, "initialised, %s", registered ? "registered" : "not registered");
    leave();
    return STATUS_SUCCESS;
}

EXPORT int32_t gmGetGptSystemStatus(char *bluetoothMacAddress, int32_t macSize, char *qrCodeUrl, int32_t qrSize, int32_t *isRegistered, int32_t *pending)
{
    enter();
    snprintf(bluetoothMacAddress, (size_t)macSize, "%s", btMacAddress);
    snprintf(qrCodeUrl, (size_t)qrSize, "gpt:connect?mac=%s&asset=%s", btMacAddress, registered ? asset : "");
    *isRegistered = registered;
    *pending = front();
    leave();
    return STATUS_SUCCESS;
}

EXPORT int32_t gmGetPendingGptRequest(int32_t *pending)
{
    enter();
    *pending = front();
    leave();
    return STATUS_SUCCESS;
}

EXPORT int32_t gmGetGptRegisterResponse(char *details, int32_t detailsSize, char *message, int32_t messageSize, int32_t *pending)
{
    int32_t status = STATUS_WRONG_REQUEST_TYPE;
    enter();
    if (front() == RESPONSE_REGISTER_MESSAGE) {
        snprintf(details, (size_t)detailsSize, "%s", registerDetails);
        snprintf(message, (size_t)messageSize, "%s", registerMessage);
        pop(pending);
        status = STATUS_SUCCESS;
    }
    leave();
    return status;
}

EXPORT int32_t gmGetGptRegisterCompletionResponse(char *details, int32_t detailsSize, int32_t *pending)
{
    int32_t status = STATUS_WRONG_REQUEST_TYPE;
    enter();
    if (front() == RESPONSE_REGISTER_COMPLETION) {
        snprintf(details, (size_t)detailsSize, "%s", completionDetails);
        pop(pending);
        status = STATUS_SUCCESS;
    }
    leave();
    return status;
}

/* Functions GptLib declares */

EXPORT int32_t gmGetGptComponentVersions(VERSIONS *versions, int32_t *pending)
{
    enter();
    versions->subsystem = 1;
    versions->integrationApi = 1;
    versions->integrationDll = 1;
    *pending = front();
    leave();
    return STATUS_SUCCESS;
}

EXPORT int32_t gmRegister(const char *assetToken, const char *machineTypeToken, const char *operator, int32_t *pending)
{
    char a[TOKEN * 2], m[TOKEN * 2], o[TOKEN * 2];
    struct timeval now;

    enter();
    if (!assetToken || !*assetToken || !machineTypeToken || !*machineTypeToken || !operator || !*operator) {
        feed_log(DEVICE, "register refused: a token is missing");
        *pending = front();
        leave();
        return STATUS_INVALID_VALUE;
    }
    snprintf(newAsset, sizeof newAsset, "%s", assetToken);
    snprintf(newMachineType, sizeof newMachineType, "%s", machineTypeToken);
    snprintf(newOperator, sizeof newOperator, "%s", operator);
    gettimeofday(&now, NULL);
    requestTimeStamp = (unsigned long long)now.tv_sec * 1000ULL + (unsigned long long)now.tv_usec / 1000ULL;
    registering = 1;
    json_string(a, sizeof a, newAsset);
    json_string(m, sizeof m, newMachineType);
    json_string(o, sizeof o, newOperator);
    snprintf(registerMessage, sizeof registerMessage,
             "{\"manufacturerAssetToken\":%s,\"machineTypeToken\":%s,\"operatorToken\":%s,\"btMacAddress\":\"%s\",\"requestTimeStamp\":%llu}",
             a, m, o, btMacAddress, requestTimeStamp);
    snprintf(registerDetails, sizeof registerDetails, "{\"manufacturerAssetToken\":%s,\"btMacAddress\":\"%s\"}", a, btMacAddress);
    push(RESPONSE_REGISTER_MESSAGE);
    *pending = front();
    feed_log(DEVICE, "register asset %s, machine type %s, operator %s", newAsset, newMachineType, newOperator);
    leave();
    return STATUS_SUCCESS;
}

/* The manufacturer API's answer to the register message: it registers the machine when it names
 * the registration in progress. */
EXPORT int32_t gmRegisterCompletion(const char *message, int32_t *pending)
{
    char a[TOKEN], m[TOKEN], o[TOKEN], stamp[32], name[TOKEN], ja[TOKEN * 2], jm[TOKEN * 2], jo[TOKEN * 2], text[TOKEN * 2], jtext[TOKEN * 4];
    int matches;

    enter();
    json_field(message, "manufacturerAssetToken", a, sizeof a);
    json_field(message, "machineTypeToken", m, sizeof m);
    json_field(message, "operatorToken", o, sizeof o);
    json_field(message, "requestTimeStamp", stamp, sizeof stamp);
    json_field(message, "operatorName", name, sizeof name);
    matches = registering && strcmp(a, newAsset) == 0 && strcmp(m, newMachineType) == 0 && strcmp(o, newOperator) == 0
              && strtoull(stamp, NULL, 10) == requestTimeStamp;
    if (matches) {
        registered = 1;
        snprintf(asset, sizeof asset, "%s", newAsset);
        snprintf(machineType, sizeof machineType, "%s", newMachineType);
        snprintf(operatorToken, sizeof operatorToken, "%s", newOperator);
        save_registration();
        snprintf(text, sizeof text, "Registered with %s", name);
    } else {
        snprintf(text, sizeof text, "The completion message does not answer the registration");
    }
    registering = 0;
    json_string(ja, sizeof ja, newAsset);
    json_string(jm, sizeof jm, newMachineType);
    json_string(jo, sizeof jo, newOperator);
    json_string(jtext, sizeof jtext, text);
    snprintf(completionDetails, sizeof completionDetails,
             "{\"manufacturerAssetToken\":%s,\"machineTypeToken\":%s,\"operatorToken\":%s,\"gptTpSwoDllVersion\":\"1\",\"gptTpSwoApplicationVersion\":\"1\","
             "\"btMacAddress\":\"%s\",\"requestTimeStamp\":%llu,\"status\":%d,\"statusMessage\":%s}",
             ja, jm, jo, btMacAddress, requestTimeStamp, matches ? 0 : 1, jtext);
    push(RESPONSE_REGISTER_COMPLETION);
    if (matches)
        push(REQUEST_FUND_TYPE);
    *pending = front();
    feed_log(DEVICE, "%s", text);
    leave();
    return STATUS_SUCCESS;
}

/* The machine tells which funds it takes, when asked or when it changes. */
EXPORT int32_t gmFundTypeRequest(int32_t fundType, int32_t *pending)
{
    enter();
    if (front() == REQUEST_FUND_TYPE)
        pop(NULL);
    if (electronic != (fundType == 1))
        feed_log(DEVICE, "the machine takes %s", fundType == 1 ? "electronic funds" : "cash");
    electronic = fundType == 1;
    *pending = front();
    leave();
    return STATUS_SUCCESS;
}

EXPORT int32_t gmGetGptDepositRequest(int32_t *depositAmount, int32_t *pending)
{
    int32_t status = STATUS_WRONG_REQUEST_TYPE;
    enter();
    if (front() == REQUEST_DEPOSIT && depositsQueued > 0) {
        *depositAmount = deposits[0];
        depositHeld += deposits[0];
        memmove(deposits, deposits + 1, (size_t)(depositsQueued - 1) * sizeof deposits[0]);
        depositsQueued--;
        pop(pending);
        status = STATUS_SUCCESS;
    }
    leave();
    return status;
}

/* The machine credited the deposit, or failed to: a failed one goes back to the account. */
EXPORT int32_t gmReportGptDepositRequest(int32_t depositAmount, const METER_VALUES *meters, int32_t balance, int32_t depositStatus, int32_t *pending)
{
    enter();
    if (depositAmount <= 0 || depositAmount > depositHeld) {
        feed_log(DEVICE, "deposit %d reported, none of that held", depositAmount);
    } else {
        depositHeld -= depositAmount;
        if (depositStatus != STATUS_SUCCESS)
            account += depositAmount;
        feed_log(DEVICE, "deposit %d %s (account holds %d, machine credit %d)", depositAmount,
                 depositStatus == STATUS_SUCCESS ? "credited" : "failed, back to the account", account, balance);
    }
    *pending = front();
    leave();
    return STATUS_SUCCESS;
}

/* The machine pays out to the player's account. */
EXPORT int32_t gmPayoutRequest(int32_t payoutAmount, const METER_VALUES *meters, int32_t balance, int32_t *pending)
{
    int32_t status = STATUS_FAIL;
    enter();
    if (registered && payoutAmount > 0) {
        account += payoutAmount;
        feed_log(DEVICE, "payout %d paid to the account (account holds %d, machine credit %d)", payoutAmount, account, balance);
        status = STATUS_SUCCESS;
    } else {
        feed_log(DEVICE, "payout %d refused (%s)", payoutAmount, registered ? "no amount" : "not registered");
    }
    *pending = front();
    leave();
    return status;
}

/* Forgets the registration and what was pending. */
EXPORT int32_t gmResetRequest(int32_t *pending)
{
    enter();
    registered = registering = electronic = queued = depositsQueued = 0;
    account += depositHeld;
    depositHeld = 0;
    save_registration();
    feed_log(DEVICE, "registration reset");
    *pending = front();
    leave();
    return STATUS_SUCCESS;
}

/* Requests this GPT system never makes: each is answered only while it is the one pending. */
static int32_t answer(int request, int32_t *pending)
{
    int32_t status = STATUS_WRONG_REQUEST_TYPE;
    enter();
    if (front() == request) {
        pop(NULL);
        status = STATUS_SUCCESS;
    }
    *pending = front();
    leave();
    return status;
}

EXPORT int32_t gmGetGptSecureStorage16Request(SECURE_STORE_ITEM16 *item, int32_t *pending) { return answer(REQUEST_STORE, pending); }

EXPORT int32_t gmReportGptSecureStorage16Request(int32_t itemIdentifier, int32_t storageStatus, int32_t *pending) { return answer(REQUEST_STORE, pending); }

EXPORT int32_t gmGetGptSecureRetrieval16Request(int32_t *itemIdentifier, int32_t *pending) { return answer(REQUEST_RETRIEVE, pending); }

EXPORT int32_t gmReportGptSecureRetrieval16Request(const SECURE_STORE_ITEM16 *item, int32_t retrievalStatus, int32_t *pending) { return answer(REQUEST_RETRIEVE, pending); }

EXPORT int32_t gmAcknowledgePlayerConnected(int32_t *pending) { return answer(REQUEST_PLAYER_CONNECTED, pending); }

EXPORT int32_t gmAcknowledgePlayerDisconnected(int32_t *pending) { return answer(REQUEST_PLAYER_DISCONNECTED, pending); }

EXPORT int32_t gmReportElectronicFundsMeterValues(const METER_VALUES *meters, int32_t meterStatus, int32_t *pending) { return answer(REQUEST_METER_VALUES, pending); }

EXPORT int32_t gmReportElectronicFundsBalance(int32_t balance, uint8_t playInProgress, int32_t balanceStatus, int32_t *pending) { return answer(REQUEST_BALANCE, pending); }

/* The machine answers the cash-out: what it paid goes to the player's account. */
EXPORT int32_t gmReportGptPayoutAllRequest(int32_t payoutAmount, int32_t payoutStatus, int32_t *pending)
{
    int32_t status = answer(REQUEST_PAYOUT_ALL, pending);
    enter();
    if (status == STATUS_SUCCESS && payoutStatus == STATUS_SUCCESS && payoutAmount > 0)
        account += payoutAmount;
    feed_log(DEVICE, "cash-out %d %s (account holds %d)", payoutAmount,
             status != STATUS_SUCCESS ? "not requested" : payoutStatus == STATUS_SUCCESS ? "paid to the account" : "failed", account);
    leave();
    return status;
}
