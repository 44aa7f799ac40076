#!/usr/bin/env python3
"""Stand-in for the attendance (timeclock) server that receives the stamps of SelroTec.

Serves http://localhost:3011/api/stamp (AlvezaAPI.UrlPath), where `-y --snm localhost` points
ClsParam.GenerateUrl. Takes GET (query) and POST (form). A stamp with a missing or malformed field is
refused with 400 and the reason; an accepted one is recorded as one line in the record file and answered
with a short HTML page made from it.

    python3 server.py [--port 3011] [--record /tmp/timeclock-stamps.log]
"""
import argparse
import base64
import binascii
import datetime
import html
import re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

PATH = "/api/stamp"
FIELDS = {
    "cid": re.compile(r"^[A-Za-z0-9_-]+$"),
    "tid": re.compile(r"^\S+$"),
    "idm": re.compile(r"^[^\\\s]*\\[^\\\s]+$"),
    "sts": re.compile(r"^(01|02|99)$"),
    "tim": re.compile(r"^\d{14}$"),
    "key": re.compile(r"^[A-Za-z0-9+/]+={0,2}$"),
}
STS_NAMES = {"01": "勤務開始", "02": "勤務終了", "99": "打刻テスト"}


def check(stamp):
    """Returns the reason a stamp is refused, or None."""
    for name, pattern in FIELDS.items():
        value = stamp.get(name, [""])[0]
        if not value:
            return f"{name} がありません。"
        if not pattern.match(value):
            return f"{name} の形式が正しくありません。: {value}"
    try:
        datetime.datetime.strptime(stamp["tim"][0], "%Y%m%d%H%M%S")
        base64.b64decode(stamp["key"][0], validate=True)
    except (ValueError, binascii.Error) as error:
        return f"tim または key の形式が正しくありません。: {error}"
    return None


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        self.stamp(url.path, url.query)

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.stamp(urlsplit(self.path).path, self.rfile.read(length).decode("utf-8"))

    def stamp(self, path, query):
        if path != PATH:
            return self.answer(404, f"{path} はありません。")
        stamp = parse_qs(query, keep_blank_values=True)
        reason = check(stamp)
        if reason:
            return self.answer(400, "NG: " + reason)
        value = {name: stamp[name][0] for name in FIELDS}
        with open(self.server.record, "a", encoding="utf-8") as record:
            record.write("\t".join([self.command, value["tim"], value["sts"], value["cid"], value["tid"], value["idm"]]) + "\n")
        when = datetime.datetime.strptime(value["tim"], "%Y%m%d%H%M%S")
        self.answer(200, f"OK: {STS_NAMES[value['sts']]} {when:%Y/%m/%d %H:%M:%S} {value['idm']} ({value['tid']})")

    def answer(self, status, text):
        body = f"<html><body><p>{html.escape(text)}</p></body></html>".encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=3011)
    parser.add_argument("--record", default="/tmp/timeclock-stamps.log")
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.record = args.record
    print(f"timeclock server stand-in on http://localhost:{args.port}{PATH}, record: {args.record}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
