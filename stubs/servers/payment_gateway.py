# Stand-in for the card-payment gateway (its LowProfile and indicator pages), which can't be reached here.
# Every order stays unpaid unless a test's own call, POST /test/pay?lowprofilecode=..., marks it paid.
import sys, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

orders = {}


class Gateway(BaseHTTPRequestHandler):
    def answer(self, status, fields):
        body = urlencode(fields).encode()
        self.send_response(status)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        length = int(self.headers.get("Content-Length") or 0)
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode()).items()}
        if url.path == "/test/pay" and query.get("lowprofilecode") in orders:
            orders[query["lowprofilecode"]]["paid"] = True
            return self.answer(200, {"ResponseCode": 0})
        if url.path != "/Interface/LowProfile.aspx":
            return self.answer(404, {"ResponseCode": 404})
        if not form.get("TerminalNumber") or not form.get("SumToBill") or not form.get("ProductName"):
            return self.answer(200, {"ResponseCode": 5, "Description": "Missing terminal, sum or product"})
        code = str(uuid.uuid4())
        orders[code] = {"terminal": form["TerminalNumber"], "sum": form["SumToBill"], "paid": False}
        page = "http://%s:%d/LowProfile/%s" % (self.server.server_address + (code,))
        self.answer(200, {"ResponseCode": 0, "Description": "OK", "LowProfileCode": code, "url": page})

    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path != "/Interface/BillGoldGetLowProfileIndicator.aspx":
            return self.answer(404, {"ResponseCode": 404})
        order = orders.get(query.get("lowprofilecode"))
        if order is None or order["terminal"] != query.get("terminalnumber"):
            return self.answer(200, {"ResponseCode": 1, "OperationResponse": 1, "Description": "Unknown order"})
        paid = order["paid"]
        self.answer(200, {"ResponseCode": 0, "OperationResponse": 0 if paid else 2, "DealResponse": 0 if paid else 2})


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Gateway).serve_forever()
