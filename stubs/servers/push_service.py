# Stand-in for the push service's send URL, which can't be reached here. It keeps each message it is sent;
# GET /messages returns them as JSON for the tests.
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

messages = []


class Push(BaseHTTPRequestHandler):
    def answer(self, status, value):
        body = json.dumps(value).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        data = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        if self.path != "/fcm/send" or not (self.headers.get("Authorization") or "").startswith("key="):
            return self.answer(401, {"error": "unauthorized"})
        if not data.get("to"):
            return self.answer(400, {"error": "missing to"})
        messages.append({"to": data["to"], "notification": data.get("notification"),
                         "authorization": self.headers["Authorization"], "sender": self.headers.get("Sender")})
        self.answer(200, {"success": 1, "failure": 0, "results": [{"message_id": len(messages)}]})

    def do_GET(self):
        self.answer(200, messages)


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Push).serve_forever()
