#!/usr/bin/env python3
"""Stand-in for the Playsafe TITO web service that the shell reaches through its SOAP proxy
Telririx.Unit.Shell.PlaysafeTitoService.GBGTitoService (not part of the shell).

A SOAP 1.1 server (document/literal, namespace urn:telririx:playsafe-tito) on 127.0.0.1. Values
are in pence; response code 0 is success, -1 an unknown machine host (or session), -2 a serial
number already registered under another asset, -101 a ticket already redeemed, -102 expired, -103
not found, -104 cancelled (its print failed or never completed).
  - MachineHostInitialRegistration registers a host by asset number and hands out its initial key;
    MachineHostPowerUpRegistration signs a registered host on with that key and hands out a
    session key, which every ticket call carries.
  - TicketPrint issues a ticket (serial "01" and 16 digits, 30 days' expiry); TicketPrintComplete
    makes it valid, TicketPrintFailed cancels it.
  - TicketValidate checks a ticket; TicketValidateComplete redeems it; TicketValidateFailed leaves
    it as it was.

Usage ([--port N] goes first; the port also comes from TELRIRIX_TITO_PORT, default 8732, and the
data folder from TELRIRIX_TITO_DATA, default bin/Debug/tito):
  TitoServer.py [--port N] serve [--data DIR]
  TitoServer.py [--port N] show
The data folder holds state.json: the hosts, sessions and tickets.
"""

import argparse
import datetime
import json
import os
import secrets
import sys
import threading
import urllib.request
from xml.sax.saxutils import escape

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "common"))
import soapserver  # noqa: E402

NS = "urn:telririx:playsafe-tito"
EXPIRY_DAYS = 30

lock = threading.Lock()
data_folder = None
state = None


def now():
    return datetime.datetime.now(datetime.timezone.utc)


def load_state():
    global state
    path = os.path.join(data_folder, "state.json")
    if os.path.exists(path):
        with open(path, encoding="utf-8") as f:
            state = json.load(f)
    else:
        state = {"hosts": {}, "sessions": {}, "tickets": {}}


def save_state():
    path = os.path.join(data_folder, "state.json")
    with open(path + ".tmp", "w", encoding="utf-8") as f:
        json.dump(state, f, indent=1)
    os.replace(path + ".tmp", path)


def fields(code, **values):
    return "".join("<%s>%s</%s>" % (name, escape(str(value)), name) for name, value in [("ResponseCode", code)] + list(values.items()))


def session_host(params):
    return state["sessions"].get(params.get("sessionSystemHostKey") or "")


def check(params):
    """The ticket named and its response code as TicketValidate gives it."""
    ticket = state["tickets"].get(params.get("ticketSerialNumber") or "")
    if session_host(params) is None:
        return ticket, -1
    if ticket is None:
        return None, -103
    if ticket["state"] != "issued":
        return ticket, -101 if ticket["state"] == "redeemed" else -104
    if now() > datetime.datetime.fromisoformat(ticket["printed"]) + datetime.timedelta(days=ticket["expiry"]):
        return ticket, -102
    return ticket, 0


# Operations: each takes the operation's parameters (name -> text) and returns the result
# element's content, or for the operations with out parameters, those parameters' elements.

def initial_registration(params):
    asset, serial = params.get("assetNumber") or "", params.get("serialNumber") or ""
    if any(a != asset and h["serial"] == serial for a, h in state["hosts"].items()):
        return fields(-2)
    key = secrets.token_hex(16)
    state["hosts"][asset] = {"serial": serial, "mac": params.get("macAddress"), "initialKey": key, "registered": now().isoformat()}
    return fields(0, InitialSystemHostKey=key)


def power_up(params):
    host = state["hosts"].get(params.get("assetNumber") or "")
    if host is None or host["initialKey"] != params.get("initialSystemHostKey"):
        return fields(-1)
    session = secrets.token_hex(16)
    state["sessions"][session] = params["assetNumber"]
    return fields(0, SessionSystemHostKey=session)


def ticket_print(params):
    asset = session_host(params)
    if asset is None:
        return fields(-1)
    serial = "01" + "".join(secrets.choice("0123456789") for _ in range(16))
    printed = now().replace(microsecond=0)
    state["tickets"][serial] = {"value": int(params["ticketValue"]), "printed": printed.isoformat(), "expiry": EXPIRY_DAYS,
                                "state": "printing", "host": asset}
    return fields(0, TicketSerialNumber=serial, TicketValue=int(params["ticketValue"]), TicketDateTime=printed.isoformat(),
                  ExpiryPeriod=EXPIRY_DAYS)


def print_ended(new_state):
    def operation(params):
        ticket = state["tickets"].get(params.get("ticketSerialNumber") or "")
        if session_host(params) is None:
            return result(-1)
        if ticket is None or ticket["state"] != "printing":
            return result(-103)
        ticket["state"] = new_state
        return result(0)
    return operation


def validate(params):
    ticket, code = check(params)
    if code != 0:
        return fields(code)
    return fields(0, TicketValue=ticket["value"], TicketDateTime=ticket["printed"])


def validate_complete(params):
    ticket, code = check(params)
    if code == 0:
        ticket["state"] = "redeemed"
        ticket["redeemed"] = now().isoformat()
    return result(code)


def validate_failed(params):
    return result(check(params)[1])


def result(code):
    return "<result>%d</result><resultSpecified>true</resultSpecified>" % code


OPERATIONS = {
    "MachineHostInitialRegistration": (initial_registration, True),
    "MachineHostPowerUpRegistration": (power_up, True),
    "TicketPrint": (ticket_print, True),
    "TicketPrintComplete": (print_ended("issued"), False),
    "TicketPrintFailed": (print_ended("cancelled"), False),
    "TicketValidate": (validate, True),
    "TicketValidateComplete": (validate_complete, False),
    "TicketValidateFailed": (validate_failed, False),
}


class Handler(soapserver.Handler):
    lock = lock

    def shown(self):
        return state

    def do_POST(self):
        self.soap(self.answer)

    def answer(self, name, params):
        if name not in OPERATIONS:
            raise ValueError("Unknown operation " + name)
        operation, wrapped = OPERATIONS[name]
        content = operation(params)
        save_state()
        if wrapped:
            content = "<%sResult>%s</%sResult>" % (name, content, name)
        return '<%sResponse xmlns="%s">%s</%sResponse>' % (name, NS, content, name)


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the Playsafe TITO server.")
    parser.add_argument("--port", type=int, default=int(os.environ.get("TELRIRIX_TITO_PORT", "8732")))
    sub = parser.add_subparsers(dest="command", required=True)
    serve = sub.add_parser("serve", help="run the server")
    serve.add_argument("--data", default=os.environ.get("TELRIRIX_TITO_DATA", os.path.join(
        os.path.dirname(os.path.abspath(__file__)), "..", "..", "bin", "Debug", "tito")))
    sub.add_parser("show", help="what the server holds")
    args = parser.parse_args()

    if args.command == "serve":
        global data_folder
        data_folder = os.path.abspath(args.data)
        os.makedirs(data_folder, exist_ok=True)
        load_state()
        soapserver.serve(args.port, Handler, "TITO stand-in on http://127.0.0.1:%d/GBGTitoService.asmx, data in %s" % (args.port, data_folder))
    else:
        try:
            with urllib.request.urlopen("http://127.0.0.1:%d/control/show" % args.port) as response:
                print(response.read().decode("utf-8"))
        except urllib.error.URLError as e:
            sys.exit("The TITO stand-in is not running on port %d: %s" % (args.port, e.reason))


if __name__ == "__main__":
    main()
