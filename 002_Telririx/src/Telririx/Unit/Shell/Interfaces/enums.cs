/*
 * Collects shared enums and delegate types for shell devices and services: device status, type and
 * model lists, core event category and source, coin acceptor and meter status codes, dataport
 * device kinds and dispenser item types. It also holds handler signatures for device, dispenser,
 * controller, game, cash, content and core events.
 */
using System;


namespace Telririx.Unit.Shell.Interfaces
{
    #region DeviceStatus enum
    /// <summary>
    /// Unknown is first, so an unset status reads as Unknown. No member has an explicit value, so
    /// inserting one mid-list renumbers every later member; append new ones instead.
    /// </summary>
    public enum DeviceStatus 
    {
        Unknown,
        Stopping, Stopped, Closing, Closed, Configuring, Updating, Resetting,
        Offline, Missing, Faulty, Starting, Opened, Initializing, Initialized,
        Idle, Ready, Restart, Restarting, Busy, Fatal, Accepting, Escrowed, Stacking, Returning, Stacked, Returned, 
        Dispense, DispensePending, Dispensing, Dump, Dumping,
        PlatenUp,
        PaperOut, PleaseTake, Jammed, NotRegistered, Registering,
        Active, Enabling, Disabling, Registered
    };
    #endregion

    #region DeviceType enum
    /// <summary>
    /// Members are numbered from zero in listed order, so INTERFACER is the default.
    /// </summary>
    public enum DeviceType { INTERFACER, ACCEPTOR, DISPENSER, METER, CCTALK_INTERFACER, COM_INTERFACER, DATAPORT };
    #endregion

    #region DeviceModel enum
    /// <summary>
    /// Numbered implicitly from PAYLINK = 0 across all three lines, so new models belong at the end
    /// to keep existing numbers.
    /// </summary>
    public enum DeviceModel { PAYLINK, GWHPAYLINK, PAYLINK_COINACCEPTOR, PAYLINK_COINDISPENSER, PAYLINK_NOTEACCEPTOR, PAYLINK_NOTERECYCLER, PAYLINK_METER,
    QXI200, GBA_GV1, FL_GEN2, ITL_NV9, ITL_NV11, MCL_SCH3, MCL_SR5I, CCTALK, COMPORT, OLGA, GWHPAYLINK_COINACCEPTOR, GWHPAYLINK_COINDISPENSER, GWHPAYLINK_NOTEACCEPTOR, GWHPAYLINK_NOTERECYCLER,
    GPTCASHLESS_CONTROLLER, GPT_SSU_CONTROLLER, EFCO, EFCO_COINACCEPTOR, EFCO_COINDISPENSER, EFCO_NOTERECYCLER, EFCO_NV22_NOTERECYCLER, EPIC950 };
    #endregion

    #region CoreEventArgs enums

    /// <summary>
    /// UNKNOWN is zero and so the default category of a core event.
    /// </summary>
    public enum CoreCategory
    {
        UNKNOWN,
        ERROR, WARNING, INFO, STATE, EXCEPTION, TRACE, CASHFLOW,
        OTM, APM, SUMMARY,
        PAYOUT,
        PLAY,
        COLLECTION
    };
    /// <summary>
    /// UNKNOWN is likewise the zero default source.
    /// </summary>
    public enum CoreSource
    {
        UNKNOWN,
        CORE, SERVICE, WALLET, BB, BOOT, IO, EXIT, METER, CLOCK, LIVE, DEMO, CONTENT,
        APM, ERRLOG, MANAGER
    };
    #endregion

    #region Handlers
    // For use by service
    public delegate void CoinDispenserStatusHandler(object sender, CoinDispenserStatusChangedArgs args);
    /// <summary>
    /// Service-side status callback that receives the sender and the status-change arguments.
    /// </summary>
    public delegate void DispenserStatusHandler(object sender, DispenserStatusChangedArgs args);

    // For use by client and service
    public delegate void ExceptionHandler(object sender, Exception ex);
    public delegate void DeviceErrorHandler(object sender, string description);
    public delegate void GameServerErrorHandler(object sender, string msg);
    /// <summary>
    /// Passes only the message, with no sender argument, unlike most handlers here.
    /// </summary>
    public delegate void GameMessageProcessedHandler(GameMessage gameMessage);
    /// <summary>
    /// Reports the ModeSetting the controller ended with.
    /// </summary>
    public delegate void ControllerEndedHandler(object sender, ModeSetting mode);
    public delegate void ControllerErrorHandler(object sender, string description);
    public delegate void ControllerExceptionHandler(object sender, string description, Exception ex);
    public delegate void CashOutHandler(object sender, CashOutEventArgs args);
    public delegate void ContentItemStatusChangedEventHandler(object sender);
    public delegate void ContentChangedHandler();
    public delegate void CoreEventHandler(object sender, CoreEvent coreEvent);
    public delegate void CashInHandler(object sender, CashInEventArgs args);
    public delegate void DeviceStatusChangedHandler(object sender);

    #endregion

    #region Status settings
    /// <summary>
    /// Values are explicit and not in listed order. OK is the only positive code (1), INITIALISING
    /// is zero and therefore the default, and every other state is negative, from MISSING (-1) down
    /// to UNKNOWN (-8).
    /// </summary>
    public enum CoinAcceptorStatusSetting {
        OK = 1,
        INITIALISING = 0,
        MISSING = -1,
        DEAD = -2,
        DISABLED = -3,
        INHIBITED = -4,
        FRAUD = -5,
        BUSY = -6,
        FAULT = -7,
        UNKNOWN = -8
    }

    /// <summary>
    /// Uses the same sign layout, but -3 is unused, so UNKNOWN is -4 rather than directly following
    /// DIED (-2).
    /// </summary>
    public enum EMeterStatusSetting {
        OK = 1,
        INITIALISING = 0,
        MISSING = -1,
        DIED = -2,
        UNKNOWN  = -4
    }

    #endregion

    /// <summary>
    /// None is zero and the default, and it is a separate member from Unspecified.
    /// </summary>
    public enum DataportDeviceType
    {
        None,
        Unspecified,
        Hopper,
        CoinMech,
        NoteAcceptor,
        NoteAcceptorWithRecycler,
        NoteAcceptorWithPrinter,
        Printer,
        LicencingKey,
        TitoCashlessHub
    }

    /// <summary>
    /// Coin is first and so the zero default. Unlike AcceptorItemType, this list has no Unknown
    /// member and has Ticket where that one has Barcode.
    /// </summary>
    public enum DispenserItemType { Coin, Note, Ticket, EMoney }
}
