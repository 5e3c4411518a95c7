"""The HTTP and SOAP 1.1 plumbing that the server stand-ins (stubs/UifServer, stubs/TitoServer)
share; not part of the shell."""

import json
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

SOAP_NS = "http://schemas.xmlsoap.org/soap/envelope/"
XSI_NS = "http://www.w3.org/2001/XMLSchema-instance"


def local(tag):
    return tag.rsplit("}", 1)[-1]


class Handler(BaseHTTPRequestHandler):
    """A server stand-in's requests. A subclass sets lock (held while an answer is made) and
    shown() (what GET /control/show returns, as JSON), and answers its SOAP requests with soap()."""
    protocol_version = "HTTP/1.1"
    lock = None

    def log_message(self, format, *args):
        pass

    def reply(self, code, body, content_type):
        data = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def do_GET(self):
        if self.path.rstrip("/") == "/control/show":
            with self.lock:
                self.reply(200, json.dumps(self.shown(), indent=1), "application/json")
        else:
            self.reply(404, "Not found", "text/plain")

    def soap(self, respond):
        """Answers the SOAP request posted: respond takes the operation's name and parameters
        (name -> text, None for nil) and returns the element the answer's Body holds; what it
        raises is answered as a fault."""
        try:
            envelope = ET.fromstring(self.body())
            operation = next(iter(envelope.find("{%s}Body" % SOAP_NS)))
            params = {local(p.tag): (None if p.get("{%s}nil" % XSI_NS) == "true" else (p.text or "")) for p in operation}
            with self.lock:
                content = respond(local(operation.tag), params)
        except Exception as e:
            self.reply(500, '<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="%s"><soap:Body><soap:Fault>'
                            "<faultcode>soap:Client</faultcode><faultstring>%s</faultstring></soap:Fault></soap:Body></soap:Envelope>"
                       % (SOAP_NS, escape(str(e))), "text/xml; charset=utf-8")
            return
        self.reply(200, '<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="%s"><soap:Body>%s</soap:Body></soap:Envelope>'
                   % (SOAP_NS, content), "text/xml; charset=utf-8")


def serve(port, handler, banner):
    """Serves handler's requests on 127.0.0.1:port until interrupted, after printing banner."""
    server = ThreadingHTTPServer(("127.0.0.1", port), handler)
    print(banner, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
