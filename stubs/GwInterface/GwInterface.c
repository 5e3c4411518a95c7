/*
 * Stand-in for the GWH interface board's native library (GwInterface.dll; built as
 * libGwInterface.so), which the shell's GwhImhei class declares and the GwhPaylink interfacer and
 * its coin acceptor, coin dispenser and note recycler call. It keeps the state of the board: its
 * switches (counted opens and closes since power-up), lamps and indicators, meters (counters),
 * the coin acceptor with its divert to the £1 hopper, the hopper, and the note acceptor with a
 * recycler that recycles £10 notes (up to 30). Payouts and stacks run in time, one coin or note
 * every 60 ms.
 *
 * Events come from the shared feed (see ../common/feed.h), one per line:
 *   coin <pence>                           a coin is inserted
 *   note <pence>                           a note is inserted
 *   door service|cash open|close           switches 9 and 8 (a switch is closed while its door is open)
 *   key manager on|off                     switch 10
 *   button test|calibrate press|release    switches 11 and 12
 *   switch <n> on|off                      any switch 0-31
 *   hopper 0 coins <count>                 what the £1 hopper physically holds
 * What the board does (coins and notes taken, stacked and paid, lamps, meters) goes to
 * devices.out, each line starting "gwh:".
 */
#include <pthread.h>
#include <stdint.h>
#include "../common/feed.h"

#define EXPORT __attribute__((visibility("default")))
#define DEVICE "gwh"

#define SWITCHES 32
#define LAMPS 256
#define COUNTERS 256
#define MS_PER_ITEM 60

/* What _LastPayStatus reports */
#define PAY_EMPTY (-1)
#define PAY_FINISHED 1
#define PAY_PAYING 2

#define HOPPER_COIN 100
#define RECYCLER_NOTE 1000
#define RECYCLER_MAX 30

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static const int coinValues[] = { 5, 10, 20, 50, 100, 200, 0 };
static const int noteValues[] = { 500, 1000, 2000, 0 };

/* Board */
static int interfaceOpen, interfaceEnabled;
static int deviceKeyInterface, deviceKeyAddress, deviceKey;
static int switchOn[SWITCHES], switchOpens[SWITCHES], switchCloses[SWITCHES];
static int lamps[LAMPS], indicators[LAMPS];
static uint32_t counters[COUNTERS];

/* Acceptors: the running value taken, coins and notes */
static uint32_t currentValue;
static int coinsAccept, coinDivert, notesAccept;
static int noteInhibited[sizeof noteValues / sizeof noteValues[0]];
static int cashboxCoins, cashboxNotes;

/* The £1 hopper and the note recycler */
static int hopperCoins, hopperMax;
static int recyclerNotes, notePayoutEnabled;
static uint32_t currentPaid, currentPaidNotes;

/* The payout or stack in progress or last finished: what it moves, how many are left, when it
 * started and how many it has moved. */
enum { MOVE_COINS, MOVE_NOTES, MOVE_STACK };
static int lastPayStatus = PAY_FINISHED;
static int moving, toMove, moved;
static long moveStarted;

static int listed(const int *values, int value)
{
    int i;
    for (i = 0; values[i] != 0; i++)
        if (values[i] == value)
            return i;
    return -1;
}

static void set_switch(int n, int on)
{
    if (n < 0 || n >= SWITCHES || switchOn[n] == on)
        return;
    switchOn[n] = on;
    if (on)
        switchCloses[n]++;
    else
        switchOpens[n]++;
    feed_log(DEVICE, "switch %d %s", n, on ? "closed" : "open");
}

static void insert_coin(int value)
{
    if (!interfaceEnabled || !coinsAccept || listed(coinValues, value) < 0) {
        feed_log(DEVICE, "coin %d rejected", value);
        return;
    }
    currentValue += (uint32_t)value;
    if (coinDivert && value == HOPPER_COIN && hopperCoins < hopperMax) {
        hopperCoins++;
        feed_log(DEVICE, "coin %d diverted to hopper (%d held)", value, hopperCoins);
    } else {
        cashboxCoins++;
        feed_log(DEVICE, "coin %d stacked to cashbox", value);
    }
}

static void insert_note(int value)
{
    int i = listed(noteValues, value);
    if (!interfaceEnabled || !notesAccept || i < 0 || noteInhibited[i]) {
        feed_log(DEVICE, "note %d returned", value);
        return;
    }
    currentValue += (uint32_t)value;
    if (value == RECYCLER_NOTE && recyclerNotes < RECYCLER_MAX) {
        recyclerNotes++;
        feed_log(DEVICE, "note %d stacked to recycler (%d held)", value, recyclerNotes);
    } else {
        cashboxNotes++;
        feed_log(DEVICE, "note %d stacked to cashbox", value);
    }
}

static void handle(int argc, char **argv)
{
    int n, on;

    if (argc == 2 && strcmp(argv[0], "coin") == 0)
        insert_coin(atoi(argv[1]));
    else if (argc == 2 && strcmp(argv[0], "note") == 0)
        insert_note(atoi(argv[1]));
    else if ((n = feed_switch(argc, argv, &on)) >= 0)
        set_switch(n, on);
    else if (argc == 4 && strcmp(argv[0], "hopper") == 0 && strcmp(argv[1], "0") == 0 && strcmp(argv[2], "coins") == 0) {
        hopperCoins = atoi(argv[3]);
        feed_log(DEVICE, "hopper holds %d", hopperCoins);
    }
}

/* Moves, one item every MS_PER_ITEM, what the payout or stack in progress has come to by now. */
static void advance(void)
{
    long due;

    if (lastPayStatus != PAY_PAYING)
        return;
    due = (feed_now_ms() - moveStarted) / MS_PER_ITEM + 1;
    while (lastPayStatus == PAY_PAYING && moved < due) {
        if (toMove == 0) {
            lastPayStatus = PAY_FINISHED;
        } else if (moving == MOVE_COINS) {
            if (hopperCoins == 0) {
                feed_log(DEVICE, "hopper empty");
                lastPayStatus = PAY_EMPTY;
            } else {
                hopperCoins--;
                currentPaid += HOPPER_COIN;
                feed_log(DEVICE, "coin %d paid from hopper (%d held)", HOPPER_COIN, hopperCoins);
            }
        } else if (recyclerNotes == 0) {
            feed_log(DEVICE, "recycler empty");
            lastPayStatus = moving == MOVE_NOTES ? PAY_EMPTY : PAY_FINISHED;
        } else {
            recyclerNotes--;
            currentPaidNotes += RECYCLER_NOTE;
            if (moving == MOVE_NOTES) {
                feed_log(DEVICE, "note %d paid from recycler (%d held)", RECYCLER_NOTE, recyclerNotes);
            } else {
                cashboxNotes++;
                feed_log(DEVICE, "note %d stacked from recycler to cashbox (%d held)", RECYCLER_NOTE, recyclerNotes);
            }
        }
        if (lastPayStatus == PAY_PAYING) {
            toMove--;
            moved++;
        }
    }
}

static void start_moving(int what, int items)
{
    moving = what;
    toMove = items;
    moved = 0;
    moveStarted = feed_now_ms();
    lastPayStatus = items > 0 ? PAY_PAYING : PAY_FINISHED;
}

/* Every export starts here: take the lock, read the feed, move the payout on. */
static void enter(void)
{
    pthread_mutex_lock(&lock);
    feed_poll(handle);
    advance();
}

static void leave(void)
{
    pthread_mutex_unlock(&lock);
}

/* A running total, read under the lock. */
static uint32_t total(const uint32_t *value)
{
    uint32_t copy;
    enter();
    copy = *value;
    leave();
    return copy;
}

/* Sets an on/off state of the board, saying so when it changes. */
static void set_state(int *state, int32_t flag, const char *what, const char *on, const char *off)
{
    enter();
    if (*state != (flag != 0))
        feed_log(DEVICE, "%s %s", what, flag ? on : off);
    *state = flag != 0;
    leave();
}

/* Protocol */

/* Opens the board for the given interface version; 0 when it answers, which it always does. */
EXPORT int32_t _OpenMHEVersion(int32_t interfaceVersion)
{
    (void)interfaceVersion;
    set_state(&interfaceOpen, 1, "board", "opened", "closed");
    return 0;
}

EXPORT int32_t _OpenMHE(void)
{
    set_state(&interfaceOpen, 1, "board", "opened", "closed");
    return 0;
}

/* The firmware version as a number (major * 256 + minor); the firmware's compile date and time
 * (this stand-in's own) are written to the caller's two buffers. */
EXPORT int32_t _FirmwareVersion(char *compileDate, char *compileTime)
{
    if (compileDate)
        strcpy(compileDate, __DATE__);
    if (compileTime)
        strcpy(compileTime, __TIME__);
    return 0x0100;
}

EXPORT void _EnableInterface(void) { set_state(&interfaceEnabled, 1, "interface", "enabled", "disabled"); }

EXPORT void _DisableInterface(void) { set_state(&interfaceEnabled, 0, "interface", "enabled", "disabled"); }

static int32_t switch_count(const int *counts, int32_t n)
{
    int32_t count = 0;
    enter();
    if (n >= 0 && n < SWITCHES)
        count = counts[n];
    leave();
    return count;
}

/* How often switch n has opened since power-up. */
EXPORT int32_t _SwitchOpens(int32_t n) { return switch_count(switchOpens, n); }

/* How often switch n has closed since power-up. */
EXPORT int32_t _SwitchCloses(int32_t n) { return switch_count(switchCloses, n); }

EXPORT void _SetDeviceKey(int32_t interfaceNo, int32_t address, int32_t key)
{
    enter();
    deviceKeyInterface = interfaceNo;
    deviceKeyAddress = address;
    deviceKey = key;
    feed_log(DEVICE, "device key set for interface %d address %d", deviceKeyInterface, deviceKeyAddress);
    leave();
}

/* The meter unit's serial number. */
EXPORT int32_t _SerialNumber(void)
{
    return 100001;
}

EXPORT int32_t _CounterRead(uint8_t counterNo)
{
    return (int32_t)total(&counters[counterNo]);
}

/* Counters only count up: an increment that is not positive is ignored. */
EXPORT void _CounterIncrement(uint8_t counterNo, int32_t increment)
{
    enter();
    if (increment > 0) {
        counters[counterNo] += (uint32_t)increment;
        feed_log(DEVICE, "counter %d +%d = %u", counterNo, increment, counters[counterNo]);
    }
    leave();
}

/* 0: the meter unit is connected and counting. */
EXPORT int32_t _MeterStatus(void)
{
    return 0;
}

/* The value of the coins and notes taken since power-up. */
EXPORT uint32_t _CurrentValue(void)
{
    return total(&currentValue);
}

/* Coins and notes */

EXPORT void _CoinsAccept(int32_t flag) { set_state(&coinsAccept, flag, "coins", "accepted", "inhibited"); }

EXPORT void _NotesAccept(int32_t flag) { set_state(&notesAccept, flag, "notes", "accepted", "inhibited"); }

/* While set, £1 coins go to the hopper until it holds its maximum float. */
EXPORT void _SetCoinDivert(int32_t flag) { set_state(&coinDivert, flag, "coin divert", "on", "off"); }

/* accept 0 inhibits notes of value, anything else accepts them. */
EXPORT void _NoteValueInhibit(int32_t value, int32_t accept)
{
    int i;
    enter();
    i = listed(noteValues, value);
    if (i >= 0)
        noteInhibited[i] = accept == 0;
    leave();
}

/* Payout */

/* The value paid in coins since power-up. */
EXPORT uint32_t _CurrentPaid(void)
{
    return total(&currentPaid);
}

/* Pays amount in whole notes from the recycler while note payout is enabled, otherwise in £1
 * coins from the hopper; a request while a payout runs is refused. */
EXPORT void _PayOut(int32_t amount)
{
    enter();
    if (lastPayStatus == PAY_PAYING) {
        feed_log(DEVICE, "payout of %d refused: busy", amount);
    } else if (notePayoutEnabled) {
        feed_log(DEVICE, "recycler paying %d", amount);
        start_moving(MOVE_NOTES, amount > 0 ? amount / RECYCLER_NOTE : 0);
    } else {
        feed_log(DEVICE, "hopper paying %d", amount);
        start_moving(MOVE_COINS, amount > 0 ? amount / HOPPER_COIN : 0);
    }
    leave();
}

/* 2 while paying or stacking, then 1 when done, or -1 when the hopper or recycler ran out. */
EXPORT int32_t _LastPayStatus(void)
{
    int32_t status;
    enter();
    status = lastPayStatus;
    leave();
    return status;
}

/* Indicators and lamps: 0 off, 1 on, 2 flashing */

static void set_light(int *states, const char *name, int n, int state)
{
    static const char *names[] = { "off", "on", "flashing" };
    if (n < 0 || n >= LAMPS || states[n] == state)
        return;
    states[n] = state;
    feed_log(DEVICE, "%s %d %s", name, n, names[state]);
}

EXPORT void _IndicatorOn(int32_t n) { enter(); set_light(indicators, "indicator", n, 1); leave(); }

EXPORT void _IndicatorOff(int32_t n) { enter(); set_light(indicators, "indicator", n, 0); leave(); }

EXPORT void _IndicatorFlash(int32_t n) { enter(); set_light(indicators, "indicator", n, 2); leave(); }

EXPORT void LampOn(int16_t n) { enter(); set_light(lamps, "lamp", n, 1); leave(); }

EXPORT void LampOff(int16_t n) { enter(); set_light(lamps, "lamp", n, 0); leave(); }

EXPORT void LampFlash(int16_t n) { enter(); set_light(lamps, "lamp", n, 2); leave(); }

/* The hopper can hold maxFloat coins and holds currentFloat now. */
EXPORT void _SetFloat(int32_t maxFloat, int32_t currentFloat)
{
    enter();
    hopperMax = maxFloat;
    hopperCoins = currentFloat;
    feed_log(DEVICE, "hopper float %d of %d", hopperCoins, hopperMax);
    leave();
}

/* Note payout */

/* The value of the notes paid or stacked out of the recycler since power-up. */
EXPORT uint32_t _CurrentPaidNotes(void)
{
    return total(&currentPaidNotes);
}

/* 1: a note recycler is fitted. */
EXPORT uint32_t _NotePayoutFitted(void)
{
    return 1;
}

EXPORT void _NotePayoutEnable(int32_t enable)
{
    enter();
    notePayoutEnabled = enable != 0;
    leave();
}

/* Starts moving every note in the recycler to the cashbox; returns the number it will move. */
EXPORT uint32_t _NotePayoutStackNotes(void)
{
    uint32_t notes = 0;
    enter();
    if (lastPayStatus != PAY_PAYING) {
        notes = (uint32_t)recyclerNotes;
        feed_log(DEVICE, "recycler stacking %d notes", recyclerNotes);
        start_moving(MOVE_STACK, recyclerNotes);
    }
    leave();
    return notes;
}

/* 0: the recycler passed its self-test. */
EXPORT uint32_t _NotePayoutTest(void)
{
    return 0;
}

/* The value of the notes the recycler pays. */
EXPORT uint32_t _NotePayoutValue(void)
{
    return RECYCLER_NOTE;
}
