"""Stand-in for Google's calendar feed servers, which no longer exist.

python3 stubs/calendar_server.py DATA.json PORT [PAGE_SIZE]

Serves on 127.0.0.1:PORT only. sgcal reaches it as its HTTP proxy (the line
http://127.0.0.1:PORT/ in sgcproxy.txt), so requests arrive for
http://www.google.com/calendar/feeds/... . Credentials are HTTP Basic; the
data file holds the accounts, their calendars and events (stubs/calendar.json).
"""
import base64
import json
import sys
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit, urlunsplit
from xml.etree import ElementTree as ET

ATOM = "http://www.w3.org/2005/Atom"
GD = "http://schemas.google.com/g/2005"
FEEDS = "http://www.google.com/calendar/feeds/"
ET.register_namespace("", ATOM)
ET.register_namespace("gd", GD)


def moment(text):
    """An RFC 3339 time or a plain date (taken as local midnight), as an aware datetime."""
    value = datetime.fromisoformat(text.replace("Z", "+00:00"))
    return value if value.tzinfo else value.astimezone()


def element(parent, tag, text=None, namespace=ATOM, **attributes):
    child = ET.SubElement(parent, "{%s}%s" % (namespace, tag), attributes)
    child.text = text
    return child


def calendar_entry(calendar):
    entry = ET.Element("{%s}entry" % ATOM)
    element(entry, "id", FEEDS + "default/allcalendars/full/" + calendar["id"])
    element(entry, "title", calendar["title"])
    element(entry, "content", src=FEEDS + calendar["id"] + "/private/full")
    return entry


def event_entry(calendar, event, times):
    entry = ET.Element("{%s}entry" % ATOM)
    element(entry, "id", FEEDS + calendar["id"] + "/private/full/" + event["id"])
    element(entry, "title", event["title"])
    element(entry, "content", event.get("content", ""))
    element(entry, "updated", event["updated"])
    element(entry, "link", rel="alternate", href="http://www.google.com/calendar/event?eid=" + event["id"])
    element(entry, "eventStatus", namespace=GD, value=GD + "#event." + event.get("status", "confirmed"))
    element(entry, "where", namespace=GD, valueString=event.get("where", ""))
    for time in times:
        element(entry, "when", namespace=GD, startTime=time["start"], endTime=time["end"])
    return entry


class Handler(BaseHTTPRequestHandler):
    data = {"accounts": []}
    page_size = 25

    def account(self):
        """The account whose id and password the request's Basic credentials give, or None."""
        scheme, _, token = (self.headers.get("Authorization") or "").partition(" ")
        if scheme != "Basic":
            return None
        user, _, password = base64.b64decode(token).decode("utf-8").partition(":")
        for account in self.data["accounts"]:
            if account["id"] == user and account["password"] == password:
                return account
        return None

    def do_GET(self):
        url = self.path if "://" in self.path else "http://" + self.headers["Host"] + self.path
        parts = urlsplit(url)
        query = {key: values[0] for key, values in parse_qs(parts.query).items()}
        account = self.account()
        if account is None:
            return self.send_error(401)
        path = parts.path.strip("/").split("/")
        calendars = {calendar["id"]: calendar for calendar in account["calendars"]}
        if path == ["calendar", "feeds", "default", "allcalendars", "full"]:
            entries = [calendar_entry(calendar) for calendar in account["calendars"]]
        elif len(path) == 5 and path[:2] == ["calendar", "feeds"] and path[3:] == ["private", "full"] and path[2] in calendars:
            calendar = calendars[path[2]]
            low, high = query.get("start-min"), query.get("start-max")
            entries = []
            for event in calendar["events"]:
                times = [time for time in event["times"]
                         if (not high or moment(time["start"]) < moment(high))
                         and (not low or moment(time["end"]) > moment(low))]
                if times:
                    entries.append(event_entry(calendar, event, times))
        else:
            return self.send_error(404)
        start = int(query.get("start-index", "1"))
        feed = ET.Element("{%s}feed" % ATOM)
        feed.extend(entries[start - 1:start - 1 + self.page_size])
        if start - 1 + self.page_size < len(entries):
            query["start-index"] = str(start + self.page_size)
            element(feed, "link", rel="next", href=urlunsplit(parts._replace(query=urlencode(query))))
        body = ET.tostring(feed, encoding="utf-8", xml_declaration=True)
        self.send_response(200)
        self.send_header("Content-Type", "application/atom+xml; charset=UTF-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    with open(sys.argv[1], encoding="utf-8") as source:
        Handler.data = json.load(source)
    if len(sys.argv) > 3:
        Handler.page_size = int(sys.argv[3])
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Handler).serve_forever()
