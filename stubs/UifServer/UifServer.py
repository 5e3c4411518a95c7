#!/usr/bin/env python3
"""Stand-in for the back office's UIF web service (the "Universal Integration Framework" that the
shell reaches through its SOAP proxy Telririx.Unit.Shell.WS_UIF.UIF).

A SOAP 1.1 server (document/literal, namespace urn:telririx:uif) on 127.0.0.1. It answers from
what the units send it and what a person tells it:
  - Heartbeat: records the unit's report, the events it sent (acknowledged by id: LastEventID is
    the last id received without a gap), its jobs' states and its settings, content and menu;
    answers with the period, the server's clock, the jobs queued for the unit and the change
    stamps of the settings, content and menu it holds (echoed from the unit's last full
    report). It never sends a Registration: the unit's registration is hashed with the unit's
    own key, which the server does not hold.
  - Register / Register2: registers the unit (by its UnitGuid) with the company a person gave;
    refuses when none was given, or when the user name and password given with it differ.
  - JobUpdate: as a job's state in a heartbeat. SignIn: known units only. XmlMethod: no
    extended method is offered, so every request is refused with its method's name.

Usage ([--port N] goes first; the port also comes from TELRIRIX_UIF_PORT, default 8731, and the
data folder from TELRIRIX_UIF_DATA, default bin/Debug/uif beside the shell's data):
  UifServer.py [--port N] serve [--data DIR]
  UifServer.py [--port N] company ID NAME [--user USER --password PASSWORD]
  UifServer.py [--port N] job [--unit UNIT] PROGRAM [ARGUMENTS]
  UifServer.py [--port N] period SECONDS
  UifServer.py [--port N] clock SECONDS
  UifServer.py [--port N] show

The data folder holds state.json (what the server holds), received.log (every request received),
events.log (the events, one a line) and units/<unit id>/{settings,content,menu}.xml (the last
full report of each).
"""

import argparse
import datetime
import json
import os
import sys
import threading
import urllib.request
import xml.etree.ElementTree as ET
from xml.sax.saxutils import escape

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "common"))
import soapserver  # noqa: E402
from soapserver import local  # noqa: E402

NS = "urn:telririx:uif"

PENDING, RUNNING, COMPLETED = 0, 1, 2
JOB_STATES = {"Pending": PENDING, "Running": RUNNING, "Completed": COMPLETED}

lock = threading.Lock()
data_folder = None
state = None


def now():
    return datetime.datetime.now(datetime.timezone.utc)


def stamp(moment=None):
    return (moment or now()).isoformat(timespec="milliseconds")


def load_state():
    global state
    path = os.path.join(data_folder, "state.json")
    if os.path.exists(path):
        with open(path, encoding="utf-8") as f:
            state = json.load(f)
    else:
        state = {"period": 30, "clockOffset": 0, "company": None, "nextJobId": 1,
                 "nextUnitId": 1, "nextAssetId": 1, "units": {}, "jobs": [], "registrations": {}}


def save_state():
    path = os.path.join(data_folder, "state.json")
    with open(path + ".tmp", "w", encoding="utf-8") as f:
        json.dump(state, f, indent=1)
    os.replace(path + ".tmp", path)


def log_received(operation, unit_id, text):
    with open(os.path.join(data_folder, "received.log"), "a", encoding="utf-8") as f:
        f.write("%s %s unit=%s\n%s\n" % (stamp(), operation, unit_id, text))


def unit_file(unit_id, name, text):
    folder = os.path.join(data_folder, "units", "".join(c if c.isalnum() or c in "-_." else "_" for c in unit_id))
    os.makedirs(folder, exist_ok=True)
    with open(os.path.join(folder, name), "w", encoding="utf-8") as f:
        f.write(text)


def child_text(element, name):
    for child in element:
        if local(child.tag) == name:
            return child.text or ""
    return None


def result(ok_or_error, payload_xml):
    """The answer of the XmlNode operations: one element (the node the unit's proxy returns)
    holding methodResult and methodPayload."""
    return "<Result><methodResult>%s</methodResult><methodPayload>%s</methodPayload></Result>" % (escape(ok_or_error), payload_xml)


# ---------------------------------------------------------------------------------------------
# Operations. Each takes the operation element's parameters (name -> text, None for nil) and the
# caller's address, and returns the result element's content.
# ---------------------------------------------------------------------------------------------

def heartbeat(params, remote_addr):
    unit_id = params.get("unitId") or ""
    data = params.get("data") or ""
    log_received("Heartbeat", unit_id, data)
    try:
        root = ET.fromstring(data)
    except ET.ParseError as e:
        return result("ERROR", escape("Malformed heartbeat data: %s" % e))

    unit = state["units"].setdefault(unit_id, {"lastEventId": -1, "eventsReceived": 0, "beats": 0, "beatLog": []})
    unit["beats"] += 1
    unit["lastBeat"] = stamp()
    unit["remoteAddr"] = remote_addr
    company_id = child_text(root, "CompanyId")
    unit["companyId"] = company_id

    report = root.find("Shell/Report/System")
    if report is not None:
        unit["report"] = {local(c.tag): (c.text or "") for c in report if len(c) == 0}

    registration = root.find("Registration")
    if registration is not None:
        unit["registration"] = {local(c.tag): (c.text or "") for c in registration}

    for job_node in root.findall("Jobs/Job"):
        update_job(unit_id, child_text(job_node, "JobID"), child_text(job_node, "State"),
                   child_text(job_node, "StatusCode"), child_text(job_node, "StatusInfo"))

    # Events are taken in id order; the acknowledged id moves only over ids with no gap.
    sent = []
    events = root.findall("Events/Event")
    with open(os.path.join(data_folder, "events.log"), "a", encoding="utf-8") as f:
        for event in sorted(events, key=lambda e: int(child_text(e, "EventID") or -1)):
            event_id = int(child_text(event, "EventID") or -1)
            sent.append(event_id)
            if event_id == unit["lastEventId"] + 1:
                unit["lastEventId"] = event_id
                unit["eventsReceived"] += 1
                f.write("\t".join([unit_id, str(event_id)] + [(child_text(event, n) or "").replace("\t", " ").replace("\n", " ")
                                                              for n in ("WhenRaised", "CompanyId", "Category", "Source", "Data")]) + "\n")
    unit["beatLog"] = (unit["beatLog"] + [{"beat": unit["beats"], "received": unit["lastBeat"], "firstEventId": sent[0] if sent else None,
                                           "lastEventIdSent": sent[-1] if sent else None,
                                           "acknowledged": unit["lastEventId"]}])[-50:]

    # Settings, content and menu: a full report is kept, and the stamp of the one held is echoed;
    # a unit whose stamp differs sends its data again, so each change arrives once.
    echoes = []
    for name, key, file_name in (("Settings", "settings", "settings.xml"), ("ContentSettings", "contentSettings", "content.xml"),
                                 ("Menu", "menu", "menu.xml")):
        node = root.find(name)
        if node is None:
            continue
        when_changed = node.get("WhenChanged")
        full = len(node) > 0 if name == "Settings" else (node.get("FullReport") or "").lower() == "true"
        held = unit.setdefault(key, {"whenChanged": None, "fullReports": {}})
        if full:
            held["whenChanged"] = when_changed
            held["fullReports"][str(when_changed)] = held["fullReports"].get(str(when_changed), 0) + 1
            unit_file(unit_id, file_name, ET.tostring(node, encoding="unicode"))
        if held["whenChanged"] is not None:
            echoes.append('<%s WhenChanged="%s"/>' % (name, escape(held["whenChanged"], {'"': "&quot;"})))

    jobs = "".join("<Job><JobID>%d</JobID><State>%d</State><StatusCode>%d</StatusCode><StatusInfo>%s</StatusInfo>"
                   "<Action>%s</Action><Data>%s</Data></Job>"
                   % (j["id"], j["state"], j["statusCode"], escape(j["statusInfo"] or ""), escape(j["action"]), escape(j["data"] or ""))
                   for j in state["jobs"] if j["unit"] == unit_id and j["state"] != COMPLETED)
    server_time = now() + datetime.timedelta(seconds=state["clockOffset"])
    save_state()
    return result("OK", "<Heartbeat><LastEventID>%d</LastEventID><RemoteAddr>%s</RemoteAddr><ServerDateTime>%s</ServerDateTime>"
                        "<HeartbeatPeriod>%d</HeartbeatPeriod><Jobs>%s</Jobs>%s</Heartbeat>"
                  % (unit["lastEventId"], escape(remote_addr), server_time.strftime("%Y-%m-%dT%H:%M:%SZ"), state["period"], jobs, "".join(echoes)))


def update_job(unit_id, job_id, job_state, status_code, status_info):
    """A job the unit reports Running whose program has ended (its status is no longer
    "Running") is complete; the server stops handing it out."""
    for job in state["jobs"]:
        if str(job["id"]) == (job_id or "").strip() and job["unit"] == unit_id and job["state"] != COMPLETED:
            reported = JOB_STATES.get(job_state, None)
            if reported is None:
                try:
                    reported = int(job_state)
                except (TypeError, ValueError):
                    return
            if status_code is not None:
                try:
                    job["statusCode"] = int(status_code)
                except ValueError:
                    pass
            if status_info is not None:
                job["statusInfo"] = status_info
            job["state"] = reported
            if reported == RUNNING and status_info not in (None, "Running"):
                job["state"] = COMPLETED
            if job["state"] == COMPLETED:
                job["completed"] = stamp()


def job_update(params, remote_addr):
    unit_id = params.get("unitId") or ""
    log_received("JobUpdate", unit_id, json.dumps({k: v for k, v in params.items() if k != "authKey"}))
    update_job(unit_id, params.get("jobId"), params.get("jobState"), params.get("jobStatusCode"), params.get("jobStatusInfo"))
    save_state()
    return result("OK", "")


def register(params, remote_addr, company_id=None):
    unit_guid = params.get("unitId") or ""
    log_received("Register", unit_guid, "username=%s platformId=%s terminalReference=%s companyId=%s"
                 % (params.get("username"), params.get("platformId"), params.get("terminalReference"), company_id))
    company = state["company"]
    if company is None:
        return result("ERROR", "No company to register with")
    if company.get("user") is not None and (params.get("username") != company["user"] or params.get("password") != company.get("password")):
        return result("ERROR", "Invalid username or password")
    if company_id is not None and int(company_id) != company["id"]:
        return result("ERROR", "Unknown company %s" % escape(company_id))
    if not unit_guid:
        return result("ERROR", "No unit")

    moment = stamp()
    reg = state["registrations"].get(unit_guid)
    if reg is None:
        reg = {"unitId": state["nextUnitId"], "assetId": state["nextAssetId"], "whenRegistered": moment}
        state["nextUnitId"] += 1
        state["nextAssetId"] += 1
        state["registrations"][unit_guid] = reg
    reg.update({"companyId": company["id"], "companyName": company["name"], "platformId": params.get("platformId"),
                "assetNo": params.get("terminalReference") or "A%d" % reg["assetId"], "whenChanged": moment})
    save_state()
    return result("OK", '<Register WhenChanged="%s"><CompanyName>%s</CompanyName><CompanyID>%d</CompanyID><UnitID>%d</UnitID>'
                        "<AssetID>%d</AssetID><AssetNo>%s</AssetNo><WhenRegistered>%s</WhenRegistered><WhenChanged>%s</WhenChanged></Register>"
                  % (moment, escape(reg["companyName"]), reg["companyId"], reg["unitId"], reg["assetId"], escape(reg["assetNo"]),
                     reg["whenRegistered"], moment))


def register2(params, remote_addr):
    return register(params, remote_addr, params.get("companyId"))


def sign_in(params, remote_addr):
    unit_id = params.get("unitId") or ""
    log_received("SignIn", unit_id, "")
    unit = state["units"].get(unit_id)
    if unit is None:
        return result("ERROR", "Unknown unit")
    return result("OK", "<SignIn><UnitID>%s</UnitID><LastEventID>%d</LastEventID></SignIn>" % (escape(unit_id), unit["lastEventId"]))


def xml_method(params, remote_addr):
    unit_id = params.get("unitId") or ""
    request = params.get("request") or ""
    log_received("XmlMethod", unit_id, request)
    try:
        method = ET.fromstring(request).get("methodName") or ""
    except ET.ParseError:
        method = ""
    return escape('<UifResponse responseCode="-1"><ResponseText>%s</ResponseText></UifResponse>'
                  % escape("Unknown method %s" % method))


OPERATIONS = {"Heartbeat": heartbeat, "JobUpdate": job_update, "Register": register, "Register2": register2,
              "SignIn": sign_in, "XmlMethod": xml_method}


# ---------------------------------------------------------------------------------------------
# What a person tells the server.
# ---------------------------------------------------------------------------------------------

def control(command, args):
    if command == "show":
        return state
    if command == "company":
        state["company"] = {"id": int(args["id"]), "name": args["name"], "user": args.get("user"), "password": args.get("password")}
    elif command == "job":
        unit_id = args.get("unit")
        if unit_id is None:
            beaten = sorted(state["units"].items(), key=lambda u: u[1].get("lastBeat", ""))
            if not beaten:
                raise ValueError("No unit has sent a heartbeat yet: name one with --unit")
            unit_id = beaten[-1][0]
        job = {"id": state["nextJobId"], "unit": unit_id, "action": args["action"], "data": args.get("data") or "",
               "state": PENDING, "statusCode": 0, "statusInfo": "", "queued": stamp()}
        state["nextJobId"] += 1
        state["jobs"].append(job)
        save_state()
        return job
    elif command == "period":
        state["period"] = int(args["seconds"])
    elif command == "clock":
        state["clockOffset"] = int(args["seconds"])
    else:
        raise ValueError("Unknown command " + command)
    save_state()
    return {"ok": True}


class Handler(soapserver.Handler):
    lock = lock

    def shown(self):
        return state

    def do_POST(self):
        if self.path.startswith("/control/"):
            try:
                with lock:
                    answer = control(self.path[len("/control/"):], json.loads(self.body() or b"{}"))
                self.reply(200, json.dumps(answer), "application/json")
            except (ValueError, KeyError) as e:
                self.reply(400, json.dumps({"error": str(e)}), "application/json")
            return
        self.soap(self.answer)

    def answer(self, name, params):
        if name not in OPERATIONS:
            raise ValueError("Unknown operation " + name)
        content = OPERATIONS[name](params, self.client_address[0])
        return '<u:%sResponse xmlns:u="%s"><u:%sResult>%s</u:%sResult></u:%sResponse>' % (name, NS, name, content, name, name)


def send(port, command, args=None):
    url = "http://127.0.0.1:%d/control/%s" % (port, command)
    request = urllib.request.Request(url, data=json.dumps(args).encode() if args is not None else None,
                                     headers={"Content-Type": "application/json"})
    try:
        with urllib.request.urlopen(request) as response:
            return response.read().decode("utf-8")
    except urllib.error.HTTPError as e:
        sys.exit(e.read().decode("utf-8"))
    except urllib.error.URLError as e:
        sys.exit("The UIF stand-in is not running on port %d: %s" % (port, e.reason))


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the UIF back-office server.")
    parser.add_argument("--port", type=int, default=int(os.environ.get("TELRIRIX_UIF_PORT", "8731")))
    sub = parser.add_subparsers(dest="command", required=True)
    serve = sub.add_parser("serve", help="run the server")
    serve.add_argument("--data", default=os.environ.get("TELRIRIX_UIF_DATA", os.path.join(
        os.path.dirname(os.path.abspath(__file__)), "..", "..", "bin", "Debug", "uif")))
    company = sub.add_parser("company", help="the company units register with")
    company.add_argument("id", type=int)
    company.add_argument("name")
    company.add_argument("--user")
    company.add_argument("--password")
    job = sub.add_parser("job", help="queue a job: a program the unit runs, and its arguments")
    job.add_argument("--unit", help="unit id (default: the last unit that sent a heartbeat)")
    job.add_argument("action")
    job.add_argument("data", nargs="?", default="")
    period = sub.add_parser("period", help="the heartbeat period handed to units")
    period.add_argument("seconds", type=int)
    clock = sub.add_parser("clock", help="run the server's clock this many seconds ahead")
    clock.add_argument("seconds", type=int)
    sub.add_parser("show", help="what the server holds")
    args = parser.parse_args()

    if args.command == "serve":
        global data_folder
        data_folder = os.path.abspath(args.data)
        os.makedirs(data_folder, exist_ok=True)
        load_state()
        soapserver.serve(args.port, Handler, "UIF stand-in on http://127.0.0.1:%d/UIF.asmx, data in %s" % (args.port, data_folder))
    elif args.command == "show":
        print(send(args.port, "show"))
    elif args.command == "company":
        print(send(args.port, "company", {"id": args.id, "name": args.name, "user": args.user, "password": args.password}))
    elif args.command == "job":
        print(send(args.port, "job", {"unit": args.unit, "action": args.action, "data": args.data}))
    else:
        print(send(args.port, args.command, {"seconds": args.seconds}))


if __name__ == "__main__":
    main()
