/*
 * Stand-in for Efco's native ccTalk library (EfcoCctalkLib.dll; built as libEfcoCctalkLib.so),
 * which the shell's EfcoLib and EfcoCctalkLib classes wrap. It keeps the state of the Efco board's
 * switches and outputs and of the devices on its ccTalk bus: the coin acceptor, one £1 hopper
 * (index 0), the note recycler with its escrow and ticket reader, and the cashless device.
 *
 * Events come from the shared feed (see ../common/feed.h), one per line:
 *   coin <pence>                           a coin is inserted
 *   note <pence>                           a note is inserted
 *   barcode <digits>                       a ticket is inserted in the note acceptor
 *   door service|cash open|close           switches 9 and 8 (a switch is on while its door is open)
 *   key manager on|off                     switch 10
 *   button test|calibrate press|release    switches 11 and 12
 *   switch <n> on|off                      any switch 0-31
 *   hopper <n> coins <count>               what a hopper physically holds
 *   emoney <pence>                         the player deposits e-money from the account
 *   emoney account <pence>                 what the player's e-money account holds
 *   emoney cashout                         the cashless device asks for a cash-out
 * What the devices do (coins and notes taken, stacked, returned and paid, outputs) goes to
 * devices.out, each line starting "efco:".
 *
 * The cashless device (the GPT TP-SLU) is on a port of its own: GetData and PayStatus report its
 * e-money to the thread that initialised it (EfcoLibInitialise), and the board's coins, notes and
 * payouts to the other threads. It takes a deposit while e-money is accepted and the account
 * holds it, and pays a payout into the account at once; once the tester's hooks (AcceptEMoney,
 * DispenseEMoney) have been used, until it is initialised again, a payout waits for
 * DispenseEMoney to pay or cancel it.
 * Lines other than emoney ones act only once the board is in use (DeviceInit).
 */
#include <pthread.h>
#include <stdint.h>
#include "../common/feed.h"

#define EXPORT __attribute__((visibility("default")))
#define DEVICE "efco"

/* Structures as the shell's EfcoCctalkLibTypes lays them out. */
#pragma pack(push, 4)
typedef struct {
    int32_t PortMin;
    int32_t PortMax;
    uint16_t RequiredDevices;
    int32_t NotePayoutValue;
    int32_t NoteRecycleCount;
    int32_t *CoinValues;
    int32_t *NoteValues;
    void *CoinPaths;
} CCTALKLIB_INIT;
#pragma pack(pop)

/* Mono lays COIN_PATH's Path out as four bytes. */
typedef struct { int16_t Coin; uint8_t Path[4]; } COIN_PATH;

typedef struct {
    uint32_t Events;
    int32_t CoinsIn, NotesIn, CoinsOut, NotesOut;
    int16_t Error;
    int32_t EMoneyIn, EMoneyOut, EMoneyEventCounter;
} CCTALKDATA;

typedef struct { char DateString[32]; char VersionString[12]; } CCTVERSION;

typedef struct { int32_t VtpChange, CreditChange, PayChange, Credit; int32_t Reset; } EMONEY_STATE;

typedef struct {
    int16_t Denomination;
    int32_t ToPay, LeftToPay, Paid;
    int16_t PayType;
    int32_t Status, PayoutResult, PayoutInProgress, Device;
} PAY_STATUS;

#define DT_CA 0x0001
#define DT_HOPPER_1 0x0002
#define DT_EHOPPER 0x0010
#define DT_BNV 0x0020
#define DT_REC 0x0040

#define EVENT_COIN 0x00000001u
#define EVENT_NOTE 0x00000002u
#define EVENT_HOPPER 0x00000004u
#define EVENT_NOTE_OUT 0x00000008u
#define EVENT_ECOIN 0x00000010u
#define EVENT_BARCODE 0x00000020u
#define EVENT_BARCODE_ESCROW 0x00000040u
#define EVENT_EPAYOUT_REQ 0x00001000u

#define PS_EMPTY (-1)
#define PS_PAYING_OUT 0
#define PS_OK 1

#define MAX_VALUES 16
#define HOPPERS 4
#define MS_PER_ITEM 60

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Switches and outputs */
static int switchOn[32], switchOpens[32], switchCloses[32];
static uint32_t outputs;

/* Coin acceptor and hoppers */
static int coinValues[MAX_VALUES + 1];
static COIN_PATH coinPaths[MAX_VALUES + 1];
static int coinsAccept, testMode, testDivertToHopper;
static struct { int coins, max, payoutValue; } hoppers[HOPPERS] = { { 0, 0, 1 }, { 0, 0, 1 }, { 0, 0, 1 }, { 0, 0, 1 } };

/* Note acceptor and recycler */
static int noteValues[MAX_VALUES + 1];
static int notesAccept, holdInEscrow, escrowNote, escrowTicket;
static int recyclerValue, recyclerMax, recyclerNotes, cashboxNotes;
static char barcode[64];

/* Cashless device: what the player's account holds, and the cashless device's own data and payout */
static int emoneyAccept;
static EMONEY_STATE emoneyState;
static int emoneyAccount, emoneyTester, boardUp;
/* Set on the thread that initialised the cashless device only; a later thread, even one that
 * reuses a finished thread's id, starts without it. */
static __thread int cashlessThread;
static CCTALKDATA edata;
static PAY_STATUS epay;

/* What GetData reports next */
static CCTALKDATA data;

/* The board's payout in progress or last finished: device -1 notes, else the hopper. */
static PAY_STATUS pay;
static int payDevice, payUnit;
static long payStarted;

static int listed(const int *values, int value)
{
    int i;
    for (i = 0; values[i] != 0; i++)
        if (values[i] == value)
            return 1;
    return 0;
}

static void set_switch(int n, int on)
{
    if (n < 0 || n >= 32 || switchOn[n] == on)
        return;
    switchOn[n] = on;
    if (on)
        switchCloses[n]++;
    else
        switchOpens[n]++;
    feed_log(DEVICE, "switch %d %s", n, on ? "on" : "off");
}

static void stack_note(int value)
{
    if (value == recyclerValue && recyclerNotes < recyclerMax) {
        recyclerNotes++;
        feed_log(DEVICE, "note %d stacked to recycler (%d held)", value, recyclerNotes);
    } else {
        cashboxNotes++;
        feed_log(DEVICE, "note %d stacked to cashbox", value);
    }
    data.NotesIn += value;
    data.Events |= EVENT_NOTE;
}

static void insert_coin(int value)
{
    int h, toHopper = -1;

    if (!coinsAccept || !listed(coinValues, value)) {
        feed_log(DEVICE, "coin %d rejected", value);
        return;
    }
    for (h = 0; coinPaths[h].Coin != 0; h++) {
        if (coinPaths[h].Coin == value) {
            int i;
            for (i = 0; i < HOPPERS && toHopper < 0; i++)
                if (coinPaths[h].Path[i])
                    toHopper = i;
        }
    }
    if (testMode && !testDivertToHopper)
        toHopper = -1;
    if (toHopper >= 0 && hoppers[toHopper].coins < hoppers[toHopper].max) {
        hoppers[toHopper].coins++;
        feed_log(DEVICE, "coin %d accepted to hopper %d (%d held)", value, toHopper, hoppers[toHopper].coins);
    } else {
        feed_log(DEVICE, "coin %d accepted to cashbox", value);
    }
    data.CoinsIn += value;
    data.Events |= EVENT_COIN;
}

static void insert_note(int value)
{
    if (!notesAccept || escrowNote || escrowTicket || !listed(noteValues, value)) {
        feed_log(DEVICE, "note %d returned", value);
        return;
    }
    if (holdInEscrow) {
        escrowNote = value;
        feed_log(DEVICE, "note %d held in escrow", value);
    } else {
        stack_note(value);
    }
}

static void insert_ticket(const char *digits)
{
    if (!notesAccept || escrowNote || escrowTicket) {
        feed_log(DEVICE, "ticket %s returned", digits);
        return;
    }
    snprintf(barcode, sizeof barcode, "%s", digits);
    escrowTicket = 1;
    data.Events |= EVENT_BARCODE_ESCROW;
    feed_log(DEVICE, "ticket %s held in escrow", barcode);
}

static void deposit_emoney(int value)
{
    if (!emoneyAccept || value <= 0 || value > emoneyAccount) {
        feed_log(DEVICE, "emoney %d refused (account holds %d)", value, emoneyAccount);
        return;
    }
    emoneyAccount -= value;
    edata.EMoneyIn += value;
    edata.EMoneyEventCounter++;
    edata.Events |= EVENT_ECOIN;
    feed_log(DEVICE, "emoney %d deposited (account holds %d)", value, emoneyAccount);
}

static void handle(int argc, char **argv)
{
    int n, on;

    if (!boardUp && strcmp(argv[0], "emoney") != 0)
        return;
    if (argc == 2 && strcmp(argv[0], "coin") == 0)
        insert_coin(atoi(argv[1]));
    else if (argc == 2 && strcmp(argv[0], "note") == 0)
        insert_note(atoi(argv[1]));
    else if (argc == 2 && strcmp(argv[0], "barcode") == 0)
        insert_ticket(argv[1]);
    else if ((n = feed_switch(argc, argv, &on)) >= 0)
        set_switch(n, on);
    else if (argc == 4 && strcmp(argv[0], "hopper") == 0 && strcmp(argv[2], "coins") == 0) {
        int h = atoi(argv[1]);
        if (h >= 0 && h < HOPPERS) {
            hoppers[h].coins = atoi(argv[3]);
            feed_log(DEVICE, "hopper %d holds %d", h, hoppers[h].coins);
        }
    } else if (argc == 2 && strcmp(argv[0], "emoney") == 0 && strcmp(argv[1], "cashout") == 0) {
        edata.Events |= EVENT_EPAYOUT_REQ;
        feed_log(DEVICE, "emoney cash-out requested");
    } else if (argc == 3 && strcmp(argv[0], "emoney") == 0 && strcmp(argv[1], "account") == 0) {
        emoneyAccount = atoi(argv[2]);
        feed_log(DEVICE, "emoney account holds %d", emoneyAccount);
    } else if (argc == 2 && strcmp(argv[0], "emoney") == 0) {
        deposit_emoney(atoi(argv[1]));
    }
}

static void finish_payout(int status, int result)
{
    pay.Status = status;
    pay.PayoutResult = result;
    pay.PayoutInProgress = 0;
    pay.LeftToPay = pay.ToPay - pay.Paid;
}

/* Pays, one item every MS_PER_ITEM, what the payout in progress has come to by now. */
static void advance_payout(void)
{
    long due;

    if (!pay.PayoutInProgress)
        return;
    due = (feed_now_ms() - payStarted) / MS_PER_ITEM + 1;
    while (pay.PayoutInProgress && pay.Paid / payUnit < due) {
        if (pay.Paid >= pay.ToPay) {
            finish_payout(PS_OK, 0);
        } else if (payDevice >= 0) {
            if (hoppers[payDevice].coins == 0) {
                feed_log(DEVICE, "hopper %d empty", payDevice);
                finish_payout(PS_EMPTY, -1);
            } else {
                hoppers[payDevice].coins--;
                pay.Paid += payUnit;
                data.CoinsOut += payUnit;
                data.Events |= EVENT_HOPPER;
                feed_log(DEVICE, "hopper %d paid a coin (%d held)", payDevice, hoppers[payDevice].coins);
            }
        } else {
            if (recyclerNotes == 0) {
                feed_log(DEVICE, "recycler empty");
                finish_payout(PS_EMPTY, -1);
            } else {
                recyclerNotes--;
                pay.Paid += payUnit;
                data.NotesOut += payUnit;
                data.Events |= EVENT_NOTE_OUT;
                feed_log(DEVICE, "note %d paid from recycler (%d held)", payUnit, recyclerNotes);
            }
        }
    }
    pay.LeftToPay = pay.ToPay - pay.Paid;
}

static void start_payout(int device, int unit, int items, int typeMask)
{
    memset(&pay, 0, sizeof pay);
    pay.Denomination = (int16_t)unit;
    pay.ToPay = unit * items;
    pay.LeftToPay = pay.ToPay;
    pay.Status = PS_PAYING_OUT;
    pay.PayoutInProgress = 1;
    pay.Device = typeMask;
    payDevice = device;
    payUnit = unit > 0 ? unit : 1;
    payStarted = feed_now_ms();
}

/* Every export starts here: take the lock, read the feed, move the payout on. */
static void enter(void)
{
    pthread_mutex_lock(&lock);
    feed_poll(handle);
    advance_payout();
}

static void leave(void)
{
    pthread_mutex_unlock(&lock);
}

/* Board */

EXPORT void DeviceInit(void)
{
    int n;
    enter();
    boardUp = 1;
    for (n = 0; n < 32; n++) {
        switchOpens[n] = 0;
        switchCloses[n] = switchOn[n];
    }
    leave();
}

EXPORT int32_t SwitchOpens(int32_t n)
{
    int32_t count = 0;
    enter();
    if (n >= 0 && n < 32) {
        count = switchOpens[n];
        switchOpens[n] = 0;
    }
    leave();
    return count;
}

EXPORT int32_t SwitchCloses(int32_t n)
{
    int32_t count = 0;
    enter();
    if (n >= 0 && n < 32) {
        count = switchCloses[n];
        switchCloses[n] = 0;
    }
    leave();
    return count;
}

static void set_output(int n, int on)
{
    uint32_t bit;
    if (n < 0 || n >= 32)
        return;
    bit = 1u << n;
    if (((outputs & bit) != 0) != on)
        feed_log(DEVICE, "output %d %s", n, on ? "on" : "off");
    outputs = on ? (outputs | bit) : (outputs & ~bit);
}

EXPORT void OutputOn(int32_t n) { enter(); set_output(n, 1); leave(); }

EXPORT void OutputOff(int32_t n) { enter(); set_output(n, 0); leave(); }

/* ccTalk library */

EXPORT void LibVersion(CCTVERSION *version)
{
    snprintf(version->DateString, sizeof version->DateString, "%s", "stand-in");
    snprintf(version->VersionString, sizeof version->VersionString, "%s", "1.0");
}

static int *copy_values(const int32_t *values, int32_t **into)
{
    int *copy = calloc(MAX_VALUES + 1, sizeof(int));
    int i;
    for (i = 0; values && values[i] != 0 && i < MAX_VALUES; i++)
        copy[i] = values[i];
    *into = copy;
    return copy;
}

EXPORT void InitialiseCoinValues(CCTALKLIB_INIT *init, const int32_t *values)
{
    copy_values(values, &init->CoinValues);
}

EXPORT void InitialiseNoteValues(CCTALKLIB_INIT *init, const int32_t *values)
{
    copy_values(values, &init->NoteValues);
}

EXPORT void InitialiseCoinPaths(CCTALKLIB_INIT *init, const COIN_PATH *paths)
{
    COIN_PATH *copy = calloc(MAX_VALUES + 1, sizeof(COIN_PATH));
    int i;
    for (i = 0; paths && paths[i].Coin != 0 && i < MAX_VALUES; i++)
        copy[i] = paths[i];
    init->CoinPaths = copy;
}

/* Takes the values and paths that the Initialise* calls put in init; returns the devices found. */
EXPORT int16_t Initialise(CCTALKLIB_INIT *init)
{
    int i;
    enter();
    memset(coinValues, 0, sizeof coinValues);
    memset(noteValues, 0, sizeof noteValues);
    memset(coinPaths, 0, sizeof coinPaths);
    /* A new start is not told of coins, notes or payouts that the one before left unread. */
    memset(&data, 0, sizeof data);
    for (i = 0; init->CoinValues && init->CoinValues[i] != 0 && i < MAX_VALUES; i++)
        coinValues[i] = init->CoinValues[i];
    for (i = 0; init->NoteValues && init->NoteValues[i] != 0 && i < MAX_VALUES; i++)
        noteValues[i] = init->NoteValues[i];
    for (i = 0; init->CoinPaths && ((COIN_PATH *)init->CoinPaths)[i].Coin != 0 && i < MAX_VALUES; i++)
        coinPaths[i] = ((COIN_PATH *)init->CoinPaths)[i];
    if (init->NotePayoutValue > 0)
        recyclerValue = init->NotePayoutValue;
    if (init->NoteRecycleCount > 0)
        recyclerMax = init->NoteRecycleCount;
    feed_log(DEVICE, "initialised on port %d", init->PortMin);
    leave();
    return 4;
}

EXPORT int EfcoLibInitialise(void)
{
    enter();
    cashlessThread = 1;
    emoneyTester = 0;
    feed_log(DEVICE, "cashless device initialised");
    leave();
    return 0;
}

EXPORT void Deinitialise(void) { }

EXPORT void RescanForDevices(void) { }

EXPORT int16_t DevicesFound(void)
{
    return DT_CA | DT_HOPPER_1 | DT_EHOPPER | DT_BNV | DT_REC;
}

static int on_cashless_port(void)
{
    return cashlessThread;
}

/* Reports what happened since the previous call; the e-money event counter keeps counting. */
EXPORT void GetData(CCTALKDATA *out)
{
    CCTALKDATA *from;
    enter();
    from = on_cashless_port() ? &edata : &data;
    *out = *from;
    memset(from, 0, sizeof *from);
    from->EMoneyEventCounter = out->EMoneyEventCounter;
    leave();
}

EXPORT void PayStatus(PAY_STATUS *status)
{
    enter();
    *status = on_cashless_port() ? epay : pay;
    leave();
}

/* Coins */

EXPORT void CoinsAccept(int32_t accept) { enter(); coinsAccept = accept; leave(); }

EXPORT void CoinsTestSet(int32_t enable) { enter(); testMode = enable; leave(); }

EXPORT void CoinsTestDiverts(int32_t hopper) { enter(); testDivertToHopper = hopper; leave(); }

EXPORT int32_t CoinAcceptorAddress(void) { return 2; }

EXPORT int32_t HopperAddress(int32_t h) { return h == 0 ? 3 : -1; }

EXPORT void HopperPayoutValue(int32_t h, int32_t value)
{
    enter();
    if (h >= 0 && h < HOPPERS && value > 0)
        hoppers[h].payoutValue = value;
    leave();
}

EXPORT void HopperPayout(int32_t h, int32_t items)
{
    enter();
    if (h >= 0 && h < HOPPERS && items > 0) {
        feed_log(DEVICE, "hopper %d paying %d", h, items);
        start_payout(h, hoppers[h].payoutValue, items, DT_HOPPER_1 << h);
    }
    leave();
}

EXPORT int32_t HopperFloatMaxSet(int32_t h, int32_t max)
{
    int32_t result = -1;
    enter();
    if (h >= 0 && h < HOPPERS) {
        hoppers[h].max = max;
        result = 0;
    }
    leave();
    return result;
}

EXPORT int32_t HopperFloatSet(int32_t h, int32_t coins)
{
    int32_t result = -1;
    enter();
    if (h >= 0 && h < HOPPERS) {
        hoppers[h].coins = coins;
        result = 0;
        feed_log(DEVICE, "hopper %d float %d", h, coins);
    }
    leave();
    return result;
}

EXPORT int32_t HopperFloat(int32_t h)
{
    int32_t coins;
    enter();
    coins = (h >= 0 && h < HOPPERS) ? hoppers[h].coins : -1;
    leave();
    return coins;
}

EXPORT int32_t HopperFloatMax(int32_t h)
{
    int32_t max;
    enter();
    max = (h >= 0 && h < HOPPERS) ? hoppers[h].max : -1;
    leave();
    return max;
}

/* Notes */

EXPORT int32_t NoteAcceptorAddress(void) { return 40; }

EXPORT void NotesAccept(int32_t accept) { enter(); notesAccept = accept; leave(); }

EXPORT void EscrowModeSet(int32_t escrowOn, int32_t autoNoteAccept)
{
    enter();
    holdInEscrow = escrowOn && !autoNoteAccept;
    leave();
}

EXPORT int32_t NoteInEscrow(void)
{
    int32_t value;
    enter();
    value = escrowNote;
    leave();
    return value;
}

EXPORT void NoteAcceptEscrow(int32_t accept)
{
    enter();
    if (escrowNote) {
        if (accept)
            stack_note(escrowNote);
        else
            feed_log(DEVICE, "note %d returned", escrowNote);
        escrowNote = 0;
    } else if (escrowTicket) {
        if (accept)
            data.Events |= EVENT_BARCODE;
        feed_log(DEVICE, "ticket %s %s", barcode, accept ? "accepted" : "returned");
        escrowTicket = 0;
    }
    leave();
}

EXPORT int32_t BarcodeGet(char *buffer, int32_t size)
{
    enter();
    snprintf(buffer, (size_t)size, "%s", barcode);
    leave();
    return (int32_t)strlen(buffer);
}

EXPORT void NotePayoutValue(int32_t value)
{
    enter();
    recyclerValue = value;
    leave();
}

EXPORT int PayoutNoteValue(void)
{
    int value;
    enter();
    value = recyclerValue;
    leave();
    return value;
}

EXPORT void NoteRecycleCount(int32_t max) { enter(); recyclerMax = max; leave(); }

EXPORT int NoteFloat(void)
{
    int notes;
    enter();
    notes = recyclerNotes;
    leave();
    return notes;
}

EXPORT int32_t NotesStored(int32_t value)
{
    int32_t notes;
    enter();
    notes = value == recyclerValue ? recyclerNotes : 0;
    leave();
    return notes;
}

EXPORT int NotePayoutAvailable(void)
{
    int available;
    enter();
    available = recyclerNotes > 0 && recyclerValue > 0;
    leave();
    return available;
}

EXPORT int32_t NotePayoutPossibleValue(int32_t value)
{
    int32_t possible = 0;
    enter();
    if (recyclerValue > 0) {
        int notes = value / recyclerValue;
        possible = (notes < recyclerNotes ? notes : recyclerNotes) * recyclerValue;
    }
    leave();
    return possible;
}

EXPORT void NotePayout(int32_t amount)
{
    enter();
    if (recyclerValue > 0 && amount >= recyclerValue) {
        feed_log(DEVICE, "recycler paying %d", amount);
        start_payout(-1, recyclerValue, amount / recyclerValue, DT_REC);
    }
    leave();
}

EXPORT void NotesStoreToCashbox(void)
{
    enter();
    if (recyclerNotes > 0)
        feed_log(DEVICE, "recycler moved %d notes to the cashbox", recyclerNotes);
    cashboxNotes += recyclerNotes;
    recyclerNotes = 0;
    leave();
}

EXPORT int NoteAcceptorBusy(void) { return 0; }

/* Cashless */

EXPORT void EmoneyAccept(int32_t accept)
{
    enter();
    if (emoneyAccept != (accept != 0))
        feed_log(DEVICE, "emoney accept %s", accept ? "on" : "off");
    emoneyAccept = accept != 0;
    leave();
}

/* Ends the e-money payout in progress: paid into the account, or cancelled. A payout paid reports
 * what it paid as its PayoutResult; one cancelled reports 0 with all of it left to pay. */
static void settle_emoney_payout(int paid)
{
    epay.Paid = paid ? epay.ToPay : 0;
    epay.LeftToPay = epay.ToPay - epay.Paid;
    epay.Status = paid ? PS_OK : PS_EMPTY;
    epay.PayoutResult = epay.Paid;
    epay.PayoutInProgress = 0;
    if (paid) {
        emoneyAccount += epay.Paid;
        edata.EMoneyOut += epay.Paid;
        feed_log(DEVICE, "emoney %d paid out to the account (account holds %d)", epay.Paid, emoneyAccount);
    } else {
        feed_log(DEVICE, "emoney %d payout cancelled", epay.ToPay);
    }
}

EXPORT void EMoneyPayout(int32_t amount)
{
    enter();
    memset(&epay, 0, sizeof epay);
    epay.ToPay = amount;
    epay.LeftToPay = amount;
    epay.Status = PS_PAYING_OUT;
    epay.PayoutInProgress = 1;
    epay.Device = DT_EHOPPER;
    if (emoneyTester)
        feed_log(DEVICE, "emoney %d payout waits for the tester", amount);
    else
        settle_emoney_payout(1);
    leave();
}

EXPORT void CashlessStateUpdate(const EMONEY_STATE *state)
{
    enter();
    emoneyState = *state;
    feed_log(DEVICE, "emoney machine credit %d (credit change %d, pay change %d)", state->Credit, state->CreditChange, state->PayChange);
    leave();
}

/* The tester's hooks: the cashless device takes e-money, or answers the payout waiting. */

EXPORT void AcceptEMoney(int32_t amount)
{
    enter();
    emoneyTester = 1;
    deposit_emoney(amount);
    leave();
}

EXPORT void DispenseEMoney(int32_t isSuccessful)
{
    enter();
    emoneyTester = 1;
    if (epay.PayoutInProgress)
        settle_emoney_payout(isSuccessful);
    else
        feed_log(DEVICE, "emoney no payout to %s", isSuccessful ? "pay" : "cancel");
    leave();
}

EXPORT void CashlessCounterSet(int32_t value)
{
    enter();
    feed_log(DEVICE, "cashless counter %d", value);
    leave();
}
