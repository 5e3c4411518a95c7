/*
 * Stand-in for the ccTalk bus library (cctalk.dll; built as libcctalk.so) that the shell's
 * CctalkInterfacer, MclSr5i, MclSch3 and ItlNv11 call, with the devices of the Quixant cabinet's
 * bus behind it. It keeps their state:
 *   address 2   the MCL SR5i coin acceptor: 5p, 10p, 20p, 50p, £1 and £2 on positions 1-6
 *               (ids "GB005A"...), the inhibits, a sorter path per position and the buffer of the
 *               last five credits; sorter path 1 drops the coin into the hopper, any other path
 *               into the cashbox;
 *   address 3   the MCL SCH3 £1 hopper: 100 coins at start, enabled by code 165, pays one coin
 *               every 100 ms and stops with a payout timeout when it runs dry;
 *   address 40  the ITL NV11 note validator: £5, £10 and £20 on positions 1-3 (ids "GB0005A"...),
 *               master and note inhibits, escrow, the cashbox, and the recycler, which keeps the
 *               notes of one position up to its count and pays or stores them one every 300 ms.
 * The NV11 reports command level 101, which the driver takes as "no encryption"; an encrypted
 * command gets no reply.
 *
 * Events come from the shared feed (see ../common/feed.h), one per line; lines fed before the bus
 * is set up are not seen:
 *   coin <pence>                 a coin is inserted (one passes the acceptor every 300 ms)
 *   note <pence>                 a note is inserted (one is taken every second, none while a note
 *                                waits in escrow)
 *   hopper <address> coins <n>   what the hopper physically holds
 * What the devices do goes to devices.out, each line starting "sr5i:", "sch3:", "nv11:" or
 * "cctalk:".
 *
 * Every export returns 0 when the device answered; NO_BUS when the bus is not set up, NO_REPLY when
 * no device at that address answers that command, NAK when the device refused it.
 */
#include <pthread.h>
#include <stdint.h>
#include "../common/feed.h"

#define EXPORT __attribute__((visibility("default")))

#define NO_BUS 1
#define NO_REPLY 2
#define NAK 3

#define SR5I 2
#define SCH3 3
#define NV11 40

#define HOPPER_PATH 1
#define COIN_MS 300
#define HOPPER_COIN_MS 100
#define NOTE_MS 1000
#define RECYCLER_NOTE_MS 300
#define QUEUE 32

/* As Mono lays out the shell's structures (Pack = 1; a byte[] keeps one byte an element). */
#pragma pack(push, 1)
typedef struct {
    int32_t eventcount;
    uint8_t resulttype[5];
    uint8_t result[5];
} cctalk_events;

typedef struct {
    uint8_t protocol_level, command_level, protocol_key_size, command_key_size, command_block_size, trusted_mode;
    uint8_t bnv_key[6];
    uint8_t des_key[8];
} cctalk_encryption_support;
#pragma pack(pop)

typedef struct {
    int32_t checksum;
    uint8_t *data;
    int32_t header, hostaddress, length, slaveaddress;
} cctalk_Message;

/* The events buffer of an acceptor: a counter that never returns to 0, and the last five
 * results, the newest first. */
typedef struct {
    int32_t count;
    uint8_t type[5];
    uint8_t result[5];
} event_buffer;

/* Values fed and not yet taken by an acceptor. */
typedef struct {
    int values[QUEUE];
    int head, count;
    long next;
} queue;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int bus_open;
static char bus_name[64];
static const int bus_handle = 1;

/* SR5i */
static const int coin_values[6] = { 5, 10, 20, 50, 100, 200 };
static uint16_t coin_inhibits;
static uint8_t coin_paths[16];
static event_buffer coin_events;
static queue coins;

/* SCH3 */
static int hopper_coins = 100;
static int hopper_enabled;
static uint8_t hopper_event, hopper_remaining, hopper_paid, hopper_unpaid, hopper_status1;
static long hopper_next;

/* NV11 */
static const int note_values[3] = { 500, 1000, 2000 };
static int note_master, note_mode, note_escrow, cashbox_notes;
static uint16_t note_inhibits;
static event_buffer note_events;
static queue notes;
static uint8_t nv11_code[6];
/* Recycler: the position it keeps, its count, whether enabled, what it holds and its totals. */
static int rc_position, rc_max, rc_enabled, rc_notes;
static uint64_t rc_in, rc_out, rc_stored_total;
/* The recycler's last command: its event counter, what is left of it, and what it paid, could not
 * pay and stored; rc_busy is 1 while it pays, 2 while it stores. */
static uint8_t rc_event, rc_remaining, rc_paid, rc_unpaid, rc_stored;
static int rc_busy;
static long rc_next;

static void push(queue *q, int value, const char *device, const char *what)
{
    if (q->count == QUEUE) {
        feed_log(device, "%s %d returned", what, value);
        return;
    }
    q->values[(q->head + q->count) % QUEUE] = value;
    q->count++;
}

/* Takes the next value fed once its time has come; 0 when there is none. */
static int take(queue *q, int spacing)
{
    int value;
    if (q->count == 0 || feed_now_ms() < q->next)
        return 0;
    value = q->values[q->head];
    q->head = (q->head + 1) % QUEUE;
    q->count--;
    q->next = feed_now_ms() + spacing;
    return value;
}

static void add_event(event_buffer *events, int type, int result)
{
    memmove(events->type + 1, events->type, 4);
    memmove(events->result + 1, events->result, 4);
    events->type[0] = (uint8_t)type;
    events->result[0] = (uint8_t)result;
    events->count = events->count == 255 ? 1 : events->count + 1;
}

static int position_of(const int *values, int n, int value)
{
    int i;
    for (i = 0; i < n; i++)
        if (values[i] == value)
            return i + 1;
    return 0;
}

static void insert_coin(int value)
{
    int position = position_of(coin_values, 6, value);
    int path;

    if (position == 0 || !(coin_inhibits & (1u << (position - 1)))) {
        feed_log("sr5i", "coin %d rejected", value);
        return;
    }
    path = coin_paths[position - 1];
    add_event(&coin_events, position, path);
    if (path == HOPPER_PATH) {
        hopper_coins++;
        feed_log("sr5i", "coin %d accepted to path %d, the hopper (%d held)", value, path, hopper_coins);
    } else {
        feed_log("sr5i", "coin %d accepted to path %d, the cashbox", value, path);
    }
}

static void stack_note(int position)
{
    int value = note_values[position - 1];
    if (rc_enabled && position == rc_position && rc_notes < rc_max) {
        rc_notes++;
        rc_in++;
        feed_log("nv11", "note %d stacked to recycler (%d held)", value, rc_notes);
    } else {
        cashbox_notes++;
        feed_log("nv11", "note %d stacked to cashbox", value);
    }
    add_event(&note_events, position, 0);
}

static void insert_note(int value)
{
    int position = position_of(note_values, 3, value);

    if (position == 0 || !note_master || !(note_inhibits & (1u << (position - 1)))) {
        feed_log("nv11", "note %d returned", value);
        return;
    }
    if (note_mode & 2) {
        note_escrow = position;
        add_event(&note_events, position, 1);
        feed_log("nv11", "note %d held in escrow", value);
    } else {
        stack_note(position);
    }
}

static void handle(int argc, char **argv)
{
    if (argc == 2 && strcmp(argv[0], "coin") == 0)
        push(&coins, atoi(argv[1]), "sr5i", "coin");
    else if (argc == 2 && strcmp(argv[0], "note") == 0)
        push(&notes, atoi(argv[1]), "nv11", "note");
    else if (argc == 4 && strcmp(argv[0], "hopper") == 0 && atoi(argv[1]) == SCH3 && strcmp(argv[2], "coins") == 0) {
        hopper_coins = atoi(argv[3]);
        feed_log("sch3", "holds %d", hopper_coins);
    }
}

/* Moves the hopper's payout on to now. */
static void advance_hopper(void)
{
    while (hopper_remaining > 0 && feed_now_ms() >= hopper_next) {
        if (hopper_coins == 0) {
            hopper_unpaid += hopper_remaining;
            hopper_remaining = 0;
            hopper_status1 |= 0x02;
            feed_log("sch3", "payout timeout, empty (%d unpaid)", hopper_unpaid);
        } else {
            hopper_coins--;
            hopper_paid++;
            hopper_remaining--;
            feed_log("sch3", "paid a coin (%d held)", hopper_coins);
        }
        hopper_next += HOPPER_COIN_MS;
    }
}

/* Moves the recycler's payout or store on to now. */
static void advance_recycler(void)
{
    while (rc_busy && feed_now_ms() >= rc_next) {
        int value = note_values[rc_position - 1];
        if (rc_remaining == 0) {
            rc_busy = 0;
        } else if (rc_notes == 0) {
            rc_unpaid += rc_remaining;
            rc_remaining = 0;
            rc_busy = 0;
            feed_log("nv11", "recycler empty");
        } else if (rc_busy == 1) {
            rc_notes--;
            rc_out++;
            rc_paid++;
            rc_remaining--;
            rc_busy = rc_remaining > 0 ? 1 : 0;
            feed_log("nv11", "note %d paid from recycler (%d held)", value, rc_notes);
        } else {
            rc_notes--;
            rc_stored_total++;
            cashbox_notes++;
            rc_stored++;
            rc_remaining--;
            rc_busy = rc_remaining > 0 ? 2 : 0;
            feed_log("nv11", "note %d moved from recycler to cashbox (%d held)", value, rc_notes);
        }
        rc_next += RECYCLER_NOTE_MS;
    }
}

/* Every export starts here: take the lock, read the feed, let the devices catch up. Returns 0
 * when the bus is set up and the command can go to slave with this encryption. */
static int enter(void **bus, int slave, int encryption)
{
    int value;
    pthread_mutex_lock(&lock);
    if (bus_open)
        feed_poll(handle);
    if ((value = take(&coins, COIN_MS)) != 0)
        insert_coin(value);
    if (!note_escrow && (value = take(&notes, NOTE_MS)) != 0)
        insert_note(value);
    advance_hopper();
    advance_recycler();

    if (!bus_open || bus == NULL || *bus != (void *)&bus_handle)
        return NO_BUS;
    if (slave != SR5I && slave != SCH3 && slave != NV11)
        return NO_REPLY;
    if (encryption != 0)
        return NO_REPLY;
    return 0;
}

static int leave(int result)
{
    pthread_mutex_unlock(&lock);
    return result;
}

/* Bus */

/* Opens the bus on the named port; a bus opened again keeps its devices as they are. */
EXPORT int cctalk_setup(void **bus, const char *cctalk_dev, int port, int databits, int parity, int stopbits,
                        unsigned int timeout, unsigned int retries)
{
    pthread_mutex_lock(&lock);
    if (cctalk_dev == NULL || *cctalk_dev == 0) {
        pthread_mutex_unlock(&lock);
        return NO_BUS;
    }
    /* What was fed while the bus was closed is past. */
    feed_offset = -1;
    feed_polled = 0;
    feed_poll(handle);
    coins.count = 0;
    notes.count = 0;
    bus_open = 1;
    snprintf(bus_name, sizeof bus_name, "%s", cctalk_dev);
    *bus = (void *)&bus_handle;
    feed_log("cctalk", "bus open on %s", bus_name);
    pthread_mutex_unlock(&lock);
    return 0;
}

EXPORT int cctalk_Poll(void **bus, int slave, int encryption)
{
    return leave(enter(bus, slave, encryption));
}

EXPORT int cctalk_RawSend(void **bus, cctalk_Message send_data, cctalk_Message receive_data, int encryption)
{
    /* The devices here answer only the commands of their own exports. */
    int result = enter(bus, send_data.slaveaddress, encryption);
    return leave(result ? result : NO_REPLY);
}

EXPORT int cctalk_RequestSerialNumber(void **bus, int slave, uint64_t *serialNumber, int encryption)
{
    int result = enter(bus, slave, encryption);
    if (result == 0)
        *serialNumber = 0x100000u + (uint64_t)slave;
    return leave(result);
}

EXPORT int cctalk_RequestPollingPriority(void **bus, int slave, uint8_t *units, uint8_t *value, int encryption)
{
    int result = enter(bus, slave, encryption);
    if (result == 0 && slave == SCH3)
        result = NO_REPLY;
    if (result == 0) {
        /* Units of 10 ms: the SR5i every 100 ms, the NV11 every 200 ms. */
        *units = 2;
        *value = slave == SR5I ? 10 : 20;
    }
    return leave(result);
}

EXPORT int cctalk_RequestStatus(void **bus, int slave, uint8_t *status, int encryption)
{
    int result = enter(bus, slave, encryption);
    if (result == 0 && slave == SCH3)
        result = NO_REPLY;
    if (result == 0)
        *status = 0;
    return leave(result);
}

EXPORT int cctalk_ModifyInhibitStatus(void **bus, int slave, uint8_t inhibit1, uint8_t inhibit2, int encryption)
{
    int result = enter(bus, slave, encryption);
    uint16_t mask = (uint16_t)(inhibit1 | (inhibit2 << 8));
    if (result == 0 && slave == SR5I)
        coin_inhibits = mask;
    else if (result == 0 && slave == NV11)
        note_inhibits = mask;
    else if (result == 0)
        result = NO_REPLY;
    return leave(result);
}

static int read_events(const event_buffer *events, cctalk_events *out)
{
    out->eventcount = events->count;
    memcpy(out->resulttype, events->type, 5);
    memcpy(out->result, events->result, 5);
    return 0;
}

/* Coin acceptor */

EXPORT int cctalk_RequestCoinID(void **bus, int slave, int coinposition, uint8_t *identifier, int encryption)
{
    int result = enter(bus, slave, encryption);
    if (result == 0 && (slave != SR5I || coinposition < 1 || coinposition > 16))
        result = NO_REPLY;
    if (result == 0) {
        if (coinposition <= 6)
            sprintf((char *)identifier, "GB%03dA", coin_values[coinposition - 1]);
        else
            strcpy((char *)identifier, "......");
    }
    return leave(result);
}

EXPORT int cctalk_ReadBufferedCreditOrErrorCode(void **bus, int slave, cctalk_events *ccevent, int encryption)
{
    int result = enter(bus, slave, encryption);
    if (result == 0 && slave != SR5I)
        result = NO_REPLY;
    if (result == 0)
        read_events(&coin_events, ccevent);
    return leave(result);
}

EXPORT int cctalk_ModifySorterPaths(void **bus, int slave, uint8_t format, uint8_t coinposition, uint64_t path,
                                    int encryption)
{
    int result = enter(bus, slave, encryption);
    if (result == 0 && (slave != SR5I || coinposition < 1 || coinposition > 16))
        result = NO_REPLY;
    if (result == 0)
        coin_paths[coinposition - 1] = (uint8_t)path;
    return leave(result);
}

EXPORT int cctalk_ModifyMasterInhibitStatus(void **bus, int slave, uint8_t inhibitStatus, int encryption)
{
    int result = enter(bus, slave, encryption);
    if (result == 0 && slave != NV11)
        result = NO_REPLY;
    if (result == 0)
        note_master = inhibitStatus & 1;
    return leave(result);
}

/* Hopper */

EXPORT int cctalk_TestHopper(void **bus, int slave, uint8_t *status1, uint8_t *status2, int encryption)
{
    int result = enter(bus, slave, encryption);
    if (result == 0 && slave != SCH3)
        result = NO_REPLY;
    if (result == 0) {
        /* The flags are cleared by reading them. */
        *status1 = hopper_status1;
        *status2 = 0;
        hopper_status1 = 0;
    }
    return leave(result);
}

EXPORT int cctalk_EnableHopper(void **bus, int slave, uint8_t enableCode, int encryption)
{
    int result = enter(bus, slave, encryption);
    if (result == 0 && slave != SCH3)
        result = NO_REPLY;
    if (result == 0)
        hopper_enabled = enableCode == 165;
    return leave(result);
}

EXPORT int cctalk_DispenseHopperCoins(void **bus, int slave, uint64_t serialNumber, uint8_t count, int encryption)
{
    int result = enter(bus, slave, encryption);
    if (result == 0 && slave != SCH3)
        result = NO_REPLY;
    else if (result == 0 && (serialNumber != 0x100000u + SCH3 || !hopper_enabled || hopper_remaining > 0))
        result = NAK;
    if (result == 0) {
        hopper_event = hopper_event == 255 ? 1 : hopper_event + 1;
        hopper_remaining = count;
        hopper_paid = 0;
        hopper_unpaid = 0;
        hopper_next = feed_now_ms() + HOPPER_COIN_MS;
        feed_log("sch3", "paying %d", count);
    }
    return leave(result);
}

EXPORT int cctalk_RequestHopperStatus(void **bus, int slave, uint8_t *eventCounter, uint8_t *coinsRemaining,
                                      uint8_t *coinsPaid, uint8_t *coinsUnpaid, int encryption)
{
    int result = enter(bus, slave, encryption);
    if (result == 0 && slave != SCH3)
        result = NO_REPLY;
    if (result == 0) {
        *eventCounter = hopper_event;
        *coinsRemaining = hopper_remaining;
        *coinsPaid = hopper_paid;
        *coinsUnpaid = hopper_unpaid;
    }
    return leave(result);
}

EXPORT int cctalk_EmergencyStop(void **bus, int slave, uint8_t *coinsUnpaid, int encryption)
{
    int result = enter(bus, slave, encryption);
    if (result == 0 && slave != SCH3)
        result = NO_REPLY;
    if (result == 0) {
        if (hopper_remaining > 0)
            feed_log("sch3", "stopped (%d unpaid)", hopper_remaining);
        hopper_unpaid += hopper_remaining;
        *coinsUnpaid = hopper_remaining;
        hopper_remaining = 0;
    }
    return leave(result);
}

/* Note validator */

static int nv11_only(void **bus, int slave, int encryption)
{
    int result = enter(bus, slave, encryption);
    return result == 0 && slave != NV11 ? NO_REPLY : result;
}

EXPORT int cctalk_RequestEncryptionSupport(void **bus, int slave, cctalk_encryption_support *encSupport)
{
    int result = nv11_only(bus, slave, 0);
    if (result == 0) {
        memset(encSupport, 0, sizeof *encSupport);
        encSupport->command_level = 101;
    }
    return leave(result);
}

EXPORT int cctalk_SwitchEncryptionCode(void **bus, int slave, const uint8_t *secCode, uint8_t action, int encryption)
{
    int result = nv11_only(bus, slave, encryption);
    if (result == 0) {
        memcpy(nv11_code, secCode, sizeof nv11_code);
        feed_log("nv11", "encryption code changed");
    }
    return leave(result);
}

EXPORT int cctalk_ReadEncryptedEvents(void **bus, int slave, cctalk_encryption_support *encSupport, int encryption,
                                      uint8_t *desKey)
{
    /* This validator runs unencrypted. */
    int result = nv11_only(bus, slave, encryption);
    return leave(result ? result : NO_REPLY);
}

EXPORT int cctalk_RequestCurrencyRevision(void **bus, int slave, int countryCode, uint8_t *currency, int encryption)
{
    int result = nv11_only(bus, slave, encryption);
    if (result == 0)
        strcpy((char *)currency, "GB01");
    return leave(result);
}

EXPORT int cctalk_RequestCountryScalingFactor(void **bus, int slave, int country, int32_t *scalingFactor,
                                              int32_t *decimals, int encryption)
{
    int result = nv11_only(bus, slave, encryption);
    /* Its notes are in pounds: "GB" read as a little-endian word. */
    if (result == 0 && country != ('G' | 'B' << 8))
        result = NAK;
    if (result == 0) {
        *scalingFactor = 100;
        *decimals = 2;
    }
    return leave(result);
}

EXPORT int cctalk_RequestBillID(void **bus, int slave, int position, uint8_t *identifier, int encryption)
{
    int result = nv11_only(bus, slave, encryption);
    if (result == 0 && (position < 1 || position > 16))
        result = NO_REPLY;
    if (result == 0) {
        if (position <= 3)
            sprintf((char *)identifier, "GB%04dA", note_values[position - 1] / 100);
        else
            identifier[0] = 0;
    }
    return leave(result);
}

/* Bit 0 sends notes to the stacker, bit 1 holds them in escrow first. */
EXPORT int cctalk_ModifyBillOperatingMode(void **bus, int slave, int controlMask, int encryption)
{
    int result = nv11_only(bus, slave, encryption);
    if (result == 0)
        note_mode = controlMask & 3;
    return leave(result);
}

EXPORT int cctalk_RequestBillOperatingMode(void **bus, int slave, uint8_t *billOpMode, int encryption)
{
    int result = nv11_only(bus, slave, encryption);
    if (result == 0)
        *billOpMode = (uint8_t)note_mode;
    return leave(result);
}

EXPORT int cctalk_ReadBufferedBillEvents(void **bus, int slave, cctalk_events *ccevent, int encryption)
{
    int result = nv11_only(bus, slave, encryption);
    if (result == 0)
        read_events(&note_events, ccevent);
    return leave(result);
}

/* Route code 1 stacks the note in escrow, 0 gives it back, 255 keeps it; errorCode 254 when no
 * note is in escrow. */
EXPORT int cctalk_RouteBill(void **bus, int slave, int routeCode, uint8_t *errorCode, int encryption)
{
    int result = nv11_only(bus, slave, encryption);
    if (result == 0) {
        *errorCode = 0;
        if (!note_escrow) {
            *errorCode = 254;
        } else if (routeCode == 1) {
            stack_note(note_escrow);
            note_escrow = 0;
        } else if (routeCode == 0) {
            feed_log("nv11", "note %d returned", note_values[note_escrow - 1]);
            note_escrow = 0;
        }
        if (!note_escrow)
            notes.next = feed_now_ms() + NOTE_MS;
    }
    return leave(result);
}

/* Recycler; sel picks the recycler, the NV11 has one (0). */

static int recycler_only(void **bus, int slave, uint8_t sel, int encryption)
{
    int result = nv11_only(bus, slave, encryption);
    return result == 0 && sel != 0 ? NAK : result;
}

EXPORT int cctalk_Vega_RequestVariableSet(void **bus, int slave, uint8_t sel, uint8_t **key, uint8_t *mc,
                                          int encryption)
{
    int result = recycler_only(bus, slave, sel, encryption);
    if (result == 0)
        *mc = (uint8_t)rc_position;
    return leave(result);
}

/* Sets the position the recycler keeps; refused while it holds notes of another. */
EXPORT int cctalk_Vega_ModifyVariableMCSet(void **bus, int slave, uint8_t sel, uint8_t key, int encryption)
{
    int result = recycler_only(bus, slave, sel, encryption);
    if (result == 0 && (key > 3 || (rc_notes > 0 && key != rc_position)))
        result = NAK;
    if (result == 0 && key != rc_position) {
        rc_position = key;
        if (key)
            feed_log("nv11", "recycler keeps %d notes", note_values[key - 1]);
        else
            feed_log("nv11", "recycler keeps no notes");
    }
    return leave(result);
}

EXPORT int cctalk_Vega_ModifyRCCount(void **bus, int slave, uint8_t sel, uint8_t rccount, int encryption)
{
    int result = recycler_only(bus, slave, sel, encryption);
    if (result == 0)
        rc_max = rccount;
    return leave(result);
}

EXPORT int cctalk_Vega_EnableVegaRc(void **bus, int slave, uint8_t key, int encryption)
{
    int result = recycler_only(bus, slave, 0, encryption);
    if (result == 0)
        rc_enabled = key == 0xa5 && rc_position != 0;
    return leave(result);
}

/* flag: bit 0 while the recycler pays or stores, bit 2 when it holds no note. */
EXPORT int cctalk_Vega_RequestVegaRcStatus(void **bus, int slave, uint8_t sel, uint8_t *flag, uint8_t *eventCnt,
                                           uint8_t *remainCnt, uint8_t *paidCnt, uint8_t *unpaidCnt,
                                           uint8_t *storedCnt, uint8_t *storeCnt, int encryption)
{
    int result = recycler_only(bus, slave, sel, encryption);
    if (result == 0) {
        *flag = (uint8_t)((rc_busy ? 1 : 0) | (rc_notes == 0 ? 4 : 0));
        *eventCnt = rc_event;
        *remainCnt = rc_remaining;
        *paidCnt = rc_paid;
        *unpaidCnt = rc_unpaid;
        *storedCnt = rc_stored;
        *storeCnt = (uint8_t)rc_notes;
    }
    return leave(result);
}

static void start_recycler(int busy, int count)
{
    rc_event = rc_event == 255 ? 1 : rc_event + 1;
    rc_busy = busy;
    rc_remaining = (uint8_t)count;
    rc_paid = rc_unpaid = rc_stored = 0;
    rc_next = feed_now_ms() + RECYCLER_NOTE_MS;
}

/* Pays billcnt notes; refused while busy, when disabled, empty or asked for none. */
EXPORT int cctalk_Vega_DispenseVegaRc(void **bus, int slave, uint8_t sel, const uint8_t *sec, uint8_t billcnt,
                                      uint8_t *eventcnt, int encryption)
{
    int result = recycler_only(bus, slave, sel, encryption);
    if (result == 0 && (rc_busy || !rc_enabled || rc_notes == 0 || billcnt == 0))
        result = NAK;
    if (result == 0) {
        start_recycler(1, billcnt);
        feed_log("nv11", "recycler paying %d", billcnt);
        *eventcnt = rc_event;
    }
    return leave(result);
}

/* Moves every note the recycler holds to the cashbox. */
EXPORT int cctalk_Vega_RequestStoreToVegaBox(void **bus, int slave, uint8_t sel, uint8_t *eventcnt, int encryption)
{
    int result = recycler_only(bus, slave, sel, encryption);
    if (result == 0 && rc_busy)
        result = NAK;
    if (result == 0) {
        start_recycler(2, rc_notes);
        feed_log("nv11", "recycler storing %d", rc_notes);
        *eventcnt = rc_event;
    }
    return leave(result);
}

EXPORT int cctalk_Vega_RequestCurrentCount(void **bus, int slave, uint8_t sel, uint32_t *currentcnt, int encryption)
{
    int result = recycler_only(bus, slave, sel, encryption);
    if (result == 0)
        *currentcnt = (uint32_t)rc_notes;
    return leave(result);
}

EXPORT int cctalk_Vega_RequestTotalCount(void **bus, int slave, uint8_t sel, uint64_t *incnt, uint64_t *outcnt,
                                         uint64_t *strcnt, int encryption)
{
    int result = recycler_only(bus, slave, sel, encryption);
    if (result == 0) {
        *incnt = rc_in;
        *outcnt = rc_out;
        *strcnt = rc_stored_total;
    }
    return leave(result);
}
