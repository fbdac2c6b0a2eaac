#!/usr/bin/env python3
"""Stand-in servers for the client library's tests, README and example, in one process on 127.0.0.1.

It stands in for:
- the Center REST API (a sign-in and directory service): misc/rpc/gettoken, client/clienthostinfo,
  client/clienthostaddresses;
- the Center SOAP services: Client/ClientUtils.asmx and Security/Security.asmx;
- a host, the server that commands the virtual machines (a plain stand-in): the SOAP ping
  VMManagerService/ClientService.asmx and the JSON session API UserServicesJSON.aspx and
  DeviceService/SecureClientServiceJSON.aspx;
- the Subspace relay: Subspace/Transmission, Subspace/RelayStation, Subspace/WarpDrive.

Every answer comes from the request and from data.json beside this file (users, product keys with
their HostInfo and addresses, the client's newest versions, how long a Center API token lasts); an
address there without a Port is this server itself. Sessions, tokens and relayed messages live in
memory; support mails are appended to mail.log beside this file. A host login is taken only as a
POST, so that the password stays out of the URL.

Usage: python3 stubs/server.py PORT
"""
import email.parser
import email.policy
import http.server
import json
import os
import sys
import threading
import time
import urllib.parse
import uuid
import xml.etree.ElementTree as ET
from datetime import datetime
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))
NS = "http://www.zaldenor.com/"
SOAP = "http://schemas.xmlsoap.org/soap/envelope/"
RELAY_WAIT_SECONDS = 10

with open(os.path.join(HERE, "data.json")) as f:
    DATA = json.load(f)

lock = threading.Condition()
tokens = {}               # Center API bearer token -> the time it expires
logins = {}               # host login cookie -> user
sessions = {}             # GuestID -> GuestInfo (dict)
queues = {}               # Subspace key -> list of values
warps = {}                # WarpID -> file bytes


def addresses(key, port):
    return [dict(a, ProductKey=key, Port=a.get("Port", port)) for a in DATA["products"][key]["Addresses"]]


def version(text):
    return tuple(int(part) for part in text.split("."))


def now():
    return datetime.now().isoformat()


def soap_envelope(body):
    return ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="%s"><soap:Body>%s'
            '</soap:Body></soap:Envelope>' % (SOAP, body)).encode()


class SoapFault(Exception):
    pass


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, format, *args):
        sys.stderr.write("stubs: " + (format % args) + "\n")

    def reply(self, status, body=b"", content_type="text/plain; charset=utf-8", headers=()):
        if isinstance(body, str):
            body = body.encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def reply_json(self, status, value, headers=()):
        self.reply(status, json.dumps(value), "application/json; charset=utf-8", headers)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def form(self):
        """The posted form, url-encoded or multipart: ({name: text}, {name: file bytes})."""
        body, ctype = self.body(), self.headers.get("Content-Type", "")
        if not ctype.startswith("multipart/form-data"):
            fields = urllib.parse.parse_qs(body.decode(), keep_blank_values=True)
            return {name: values[0] for name, values in fields.items()}, {}
        message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
            b"Content-Type: " + ctype.encode() + b"\r\n\r\n" + body)
        fields, files = {}, {}
        for part in message.iter_parts():
            name = part.get_param("name", header="content-disposition")
            if part.get_filename() is None:
                fields[name] = part.get_content()
            else:
                files[name] = part.get_payload(decode=True)
        return fields, files

    # ---- dispatch -------------------------------------------------------------------------------
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = {k: v[0] for k, v in urllib.parse.parse_qs(url.query).items()}
        path = url.path.lower()
        if path.endswith("/client/clienthostinfo") or path.endswith("/client/clienthostaddresses"):
            return self.center_rows(path.rsplit("/", 1)[1], query)
        if path.endswith("/userservicesjson.aspx"):
            return self.host_user(query)
        if path.endswith("/deviceservice/secureclientservicejson.aspx"):
            return self.host_device(query)
        if path == "/":
            return self.reply(200, "stand-in servers\n")
        self.reply(404, "not found\n")

    def do_POST(self):
        url = urllib.parse.urlsplit(self.path)
        path = url.path.lower()
        if path.endswith("/userservicesjson.aspx"):
            query = {k: v[0] for k, v in urllib.parse.parse_qs(url.query).items()}
            return self.host_user(dict(query, **self.form()[0]))
        if path.endswith("/misc/rpc/gettoken"):
            return self.center_token()
        if path.endswith(".asmx"):
            return self.soap(path.rsplit("/", 1)[1])
        relay = getattr(self, "relay_" + path[len("/subspace/"):], None) if path.startswith("/subspace/") else None
        if relay is not None:
            return relay()
        self.reply(404, "not found\n")

    # ---- Center REST API ------------------------------------------------------------------------
    def center_token(self):
        credentials = json.loads(self.body() or b"{}")
        user = credentials.get("username")
        if user not in DATA["center_api_users"] or DATA["center_api_users"][user] != credentials.get("pass"):
            return self.reply_json(401, {"message": "invalid user or password"})
        token = uuid.uuid4().hex
        with lock:
            tokens[token] = time.time() + DATA["center_api_token_seconds"]
        self.reply_json(200, {"token": token})

    def center_rows(self, table, query):
        if tokens.get(self.headers.get("Authorization", "").replace("Bearer ", "", 1), 0) < time.time():
            return self.reply_json(401, {"message": "no valid token"})
        port = self.server.server_address[1]
        rows = []
        for key, product in DATA["products"].items():
            if table == "clienthostinfo":
                rows.append(dict((k, v) for k, v in product.items() if k != "Addresses") | {"ProductKey": key})
            else:
                rows.extend(addresses(key, port))
        wanted = query.get("ProductKey", "")
        if wanted.startswith("eq."):
            rows = [row for row in rows if row["ProductKey"] == wanted[3:]]
        if "plurality=singular" in self.headers.get("Prefer", ""):
            if len(rows) != 1:
                return self.reply_json(406, {"message": "%d rows where one was asked for" % len(rows)})
            return self.reply_json(200, rows[0])
        self.reply_json(200, rows)

    # ---- SOAP services --------------------------------------------------------------------------
    def soap(self, service):
        try:
            operation = ET.fromstring(self.body()).find("{%s}Body" % SOAP)[0]
        except (ET.ParseError, TypeError, IndexError):
            return self.reply(400, "not a SOAP request\n")
        name = operation.tag.split("}")[-1]
        args = {child.tag.split("}")[-1]: child.text or "" for child in operation}
        handler = getattr(self, "soap_%s_%s" % (service[:-len(".asmx")].lower(), name), None)
        if handler is None:
            return self.reply(404, "no operation %s in %s\n" % (name, service))
        try:
            result = handler(args)
        except SoapFault as fault:
            body = ("<soap:Fault><faultcode>soap:Server</faultcode><faultstring>%s</faultstring>"
                    "<detail /></soap:Fault>" % escape(str(fault)))
            return self.reply(500, soap_envelope(body), "text/xml; charset=utf-8")
        if result is not None:
            attributes, content = result
            result = '<%sResult%s>%s</%sResult>' % (name, "".join(' %s="%s"' % (k, escape(v)) for k, v in attributes.items()),
                                                  content, name)
        body = '<%sResponse xmlns="%s">%s</%sResponse>' % (name, NS, result or "", name)
        self.reply(200, soap_envelope(body), "text/xml; charset=utf-8")

    def soap_clientutils_GetHostInfo(self, args):
        key = args.get("productkey", "")
        if key not in DATA["products"]:
            raise SoapFault("No such product key: " + key)
        product = DATA["products"][key]
        items = "".join(
            '<Address Name="%s"><Host>%s</Host><Port>%d</Port><SecurePort>%d</SecurePort>'
            '<Priority>%d</Priority></Address>' % (escape(a["Name"]), escape(a["Host"]), a["Port"],
                                                   a["SecurePort"], a["Priority"])
            for a in addresses(key, self.server.server_address[1]))
        return {"Name": product["Name"]}, (
            '<ProductKey>%s</ProductKey><SystemAppId>%s</SystemAppId><Application>%s</Application>'
            '<AppHandle>%s</AppHandle><Addresses>%s</Addresses><Offset>%d</Offset><SplashDelay>%d</SplashDelay>'
            % (escape(key), product["SystemAppId"], escape(product["Application"]), escape(product["AppHandle"]),
               items, product["Offset"], product["SplashDelay"]))

    def soap_clientutils_PingCenter(self, args):
        return {}, "pong"

    def soap_clientutils_GetClientUpgradeAddress(self, args, kind="CSHARP_WINDOWS"):
        if args.get("ProductKey", "") not in DATA["products"]:
            raise SoapFault("No such product key: " + args.get("ProductKey", ""))
        newest = DATA["client_versions"].get(kind)
        try:
            if newest is None or version(newest["version"]) <= version(args.get("CurrentVersion", "")):
                return None
        except ValueError:
            raise SoapFault("Not a version: " + args.get("CurrentVersion", ""))
        return {"UpgradeVersion": newest["version"]}, (
            '<UpgradeUrl>%s</UpgradeUrl><UpgradeVerification>%s</UpgradeVerification><UpgradeDate>%s</UpgradeDate>'
            % (escape(newest["url"]), escape(newest["verification"]), newest["date"]))

    def soap_clientutils_GetClientUpgradeAddressType(self, args):
        return self.soap_clientutils_GetClientUpgradeAddress(args, args.get("Type", ""))

    def soap_clientutils_SendEmailSupport(self, args):
        with lock, open(os.path.join(HERE, "mail.log"), "a") as log:
            log.write("%s\nSubject: %s\nHtml: %s\n\n%s\n\n" % (now(), args.get("Subject"), args.get("Html"),
                                                             args.get("Body")))

    def soap_security_Login(self, args):
        if DATA["center_users"].get(args.get("username")) != args.get("password") or not args.get("password"):
            raise SoapFault("Login failed for " + args.get("username", ""))

    def soap_clientservice_IsHostRunning(self, args):
        return {}, "pong"

    # ---- host JSON session API ------------------------------------------------------------------
    def host_user(self, query):
        method, args = query.get("Method"), json.loads(query.get("json", "{}"))
        if method == "Login":
            if self.command != "POST":
                return self.reply_json(405, {"message": "a login is posted"})
            user = args.get("Username")
            if DATA["host_users"].get(user) != args.get("Password") or not args.get("Password"):
                return self.reply_json(200, {"LoggedIn": False})
            cookie = uuid.uuid4().hex
            with lock:
                logins[cookie] = user
            return self.reply_json(200, {"LoggedIn": True}, [("Set-Cookie", "ASP.NET_SessionId=%s; path=/" % cookie)])
        if method == "IsProductKeyValid":
            return self.reply_json(200, {"IsValid": args.get("ProductKey") in DATA["products"]})
        self.reply_json(400, {"message": "unknown method %s" % method})

    def host_device(self, query):
        cookies = dict(c.strip().split("=", 1) for c in self.headers.get("Cookie", "").split(";") if "=" in c)
        user = logins.get(cookies.get("ASP.NET_SessionId"))
        if user is None:
            return self.reply_json(403, {"message": "not logged in"})
        method, args = query.get("Method"), json.loads(query.get("json", "{}"))
        with lock:
            if method in ("RequestProduct", "StartVMByProductKey", "StartVMByAppName"):
                if method == "StartVMByAppName":
                    keys = [k for k, p in DATA["products"].items() if p["Application"] == args.get("AppName")]
                else:
                    keys = [k for k in DATA["products"] if k == args.get("ProductKey")]
                if not keys:
                    return self.reply_json(404, {"ErrorType": 0x20, "ErrorMessage": "no such product"})
                guest = self.new_session(user, keys[0], booting=method != "RequestProduct")
                return self.reply_json(200, guest)
            guest = sessions.get(args.get("SessionId"))
            if guest is None or guest["WindowsUser"] != user:
                return self.reply_json(404, {"ErrorType": 0x20, "ErrorMessage": "no such session"})
            if method == "CheckSession":
                guest["SessionChecked"] = now()
                return self.reply_json(200, guest)
            if method == "ReleaseSession":
                guest.update(State=5, SessionReleased=now())
                del sessions[guest["GuestID"]]
                return self.reply_json(200, guest)
        self.reply_json(400, {"message": "unknown method %s" % method})

    def new_session(self, user, key, booting):
        product = DATA["products"][key]
        guest_id = str(uuid.uuid4())
        guest = {"GuestID": guest_id, "VmId": "vm-" + guest_id[:8], "AppHandle": product["AppHandle"],
                 "State": 0 if booting else 2, "ErrorType": 1, "ErrorMessage": None, "WindowsUser": user,
                 "IP": "127.0.0.1", "HostName": "stand-in", "MachineName": "guest-" + guest_id[:8],
                 "Port": 3389, "Registered": now(), "SessionReserved": now(), "Started": now()}
        sessions[guest_id] = guest
        return guest

    # ---- Subspace relay -------------------------------------------------------------------------
    def relay_transmission(self):
        fields, files = self.form()
        with lock:
            warps.update(files)
            queues.setdefault(fields.get("Key"), []).append(fields.get("Value", ""))
            lock.notify_all()
        self.reply(200)

    def relay_relaystation(self):
        key = self.form()[0].get("Key")
        with lock:
            lock.wait_for(lambda: queues.get(key), RELAY_WAIT_SECONDS)
            value = queues[key].pop(0) if queues.get(key) else ""
        self.reply(200, value)

    def relay_warpdrive(self):
        data = warps.get(self.form()[0].get("WarpID"))
        if data is None:
            return self.reply(404, "no such warp\n")
        self.reply(200, data, "application/octet-stream")


class Server(http.server.ThreadingHTTPServer):
    daemon_threads = True


if __name__ == "__main__":
    server = Server(("127.0.0.1", int(sys.argv[1])), Handler)
    print("stand-in servers on http://127.0.0.1:%d/" % server.server_address[1], flush=True)
    server.serve_forever()
