#!/usr/bin/env python3
"""Stand-in for the enrollment brokers, which are this product's own HTTPS servers and
can't be had here. One process serves https://localhost:PORT/ on each port given, all
sharing one enrollment store, as several brokers in front of one tenant service.

    python3 stubs/broker.py PORT [PORT ...]

The certificate and key for localhost are made by stubs/host-setup (CERT and KEY below,
or the BROKER_CERT and BROKER_KEY variables)."""
import base64
import hashlib
import http.server
import json
import os
import secrets
import ssl
import sys
import threading

CERT = os.environ.get("BROKER_CERT", "/usr/local/share/ca-certificates/mymfa-broker.crt")
KEY = os.environ.get("BROKER_KEY", "/etc/ssl/private/mymfa-broker.key")
# DER prefix of the PKCS#1 v1.5 DigestInfo for SHA-256.
SHA256_PREFIX = bytes.fromhex("3031300d060960864801650304020105000420")

lock = threading.Lock()
issued = {}  # broker origin -> challenges it issued and that are not used yet
proofs = {}  # registration id -> broker origins that verified it


def verify(statement, challenge, signature, modulus, exponent):
    n = int.from_bytes(base64.b64decode(modulus), "big")
    e = int.from_bytes(base64.b64decode(exponent), "big")
    size = (n.bit_length() + 7) // 8
    s = int.from_bytes(base64.b64decode(signature), "big")
    if s >= n:
        return False
    digest = hashlib.sha256((statement + "\n" + challenge).encode()).digest()
    info = SHA256_PREFIX + digest
    expected = b"\x00\x01" + b"\xff" * (size - len(info) - 3) + b"\x00" + info
    return pow(s, e, n).to_bytes(size, "big") == expected


class Broker(http.server.BaseHTTPRequestHandler):
    def answer(self, code, body=None):
        data = json.dumps(body).encode() if body is not None else b""
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path == "/api/health":
            return self.answer(200, {"status": "ok"})
        self.answer(404)

    def do_POST(self):
        origin = "https://localhost:%d" % self.server.server_address[1]
        if self.path not in ("/v2/servers/enrollment/challenge", "/v2/servers/enrollment"):
            return self.answer(404)
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            if self.path == "/v2/servers/enrollment/challenge":
                challenge = base64.b64encode(secrets.token_bytes(32)).decode()
                with lock:
                    issued.setdefault(origin, set()).add(challenge)
                return self.answer(200, {"broker": origin, "challenge": challenge})
            enrollment, challenge = body["enrollment"], body["challenge"]
            key = enrollment["publicKey"]
            statement = "\n".join(["mymfa-server-enrollment-v1", enrollment["tenantId"], enrollment["fqdn"],
                                   enrollment["serviceType"], key["modulus"], key["exponent"]])
            with lock:
                if challenge not in issued.get(origin, set()):
                    return self.answer(403)
                issued[origin].discard(challenge)
            if not verify(statement, challenge, body["signature"], key["modulus"], key["exponent"]):
                return self.answer(403)
            rid = hashlib.sha256(statement.encode()).hexdigest()
            with lock:
                brokers = proofs.setdefault(rid, set())
                brokers.add(origin)
                count = len(brokers)
            self.answer(200, {"id": rid, "broker": origin, "tenantId": enrollment["tenantId"],
                              "fqdn": enrollment["fqdn"], "requiredProofs": 2, "proofCount": count,
                              "state": "pending-approval" if count >= 2 else "awaiting-broker-proof"})
        except (ValueError, KeyError, TypeError):
            self.answer(400)


def serve(port):
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(CERT, KEY)
    server = http.server.ThreadingHTTPServer(("localhost", port), Broker)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    threads = [threading.Thread(target=serve, args=(int(port),), daemon=True) for port in sys.argv[1:]]
    for thread in threads:
        thread.start()
    for thread in threads:
        thread.join()
