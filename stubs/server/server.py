#!/usr/bin/env python3
"""Stand-in for the web servers the program talks to: the server of the crypto library's
resource archive, of CA, CRL and certificate files, of source files, and the upload target.

    python3 server.py --port 8080 --root FILES --uploads UPLOADS [--library mespro.dll]

Listens on 127.0.0.1 (port 0: any free port) and prints "Serving on http://127.0.0.1:PORT/".
- GET /path: the file under FILES, with the headers NetworkManager reads: CRC32 (the file's
  CRC-32, in decimal), Content-Disposition (attachment; filename="<name>", the name
  percent-escaped in UTF-8) and SERVERRESPONSECODE: 0; a missing file gets 404 and
  {"result": "404", "message": ...}.
  A request sent through a proxy carries an absolute URL: its path is served the same way, so a
  second instance can play the proxy.
- GET /mespro.zip, with --library: a zip holding that file as mespro.dll, encrypted (PKWARE
  traditional encryption) with the password that CryptographyProvider derives: the lower-case hex
  MD5 of the archive's length in bytes, written in decimal.
- POST or PUT of a body: its CRC-32 must equal the PROCESSEDCHECKSUM header; it is stored under
  the FILENAME header's name in UPLOADS and the answer is {"result": "0", "message": "", "data":
  {name, size, checksum, guid, datatype}}; a checksum that does not match gets 409 and
  {"result": "409", "message": ...}, and nothing is stored.
"""
import argparse
import hashlib
import json
import os
import struct
import sys
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote, urlsplit

CRC_TABLE = []
for n in range(256):
    c = n
    for _ in range(8):
        c = (c >> 1) ^ 0xEDB88320 if c & 1 else c >> 1
    CRC_TABLE.append(c)


def zip_encrypted(name, data, password_for_length):
    """One stored entry, encrypted with the traditional PKWARE cipher; the password is asked for
    once the archive's length is known (the length does not depend on the password)."""
    crc = zlib.crc32(data)
    name = name.encode()
    size = len(data) + 12
    length = (30 + len(name) + size) + (46 + len(name)) + 22
    password = password_for_length(length).encode()

    keys = [0x12345678, 0x23456789, 0x34567890]

    def update(byte):
        keys[0] = (keys[0] >> 8) ^ CRC_TABLE[(keys[0] ^ byte) & 0xFF]
        keys[1] = ((keys[1] + (keys[0] & 0xFF)) * 134775813 + 1) & 0xFFFFFFFF
        keys[2] = (keys[2] >> 8) ^ CRC_TABLE[(keys[2] ^ (keys[1] >> 24)) & 0xFF]

    for b in password:
        update(b)
    encrypted = bytearray()
    for b in os.urandom(11) + bytes([crc >> 24]) + data:
        t = (keys[2] | 2) & 0xFFFF
        encrypted.append(b ^ (((t * (t ^ 1)) >> 8) & 0xFF))
        update(b)

    common = struct.pack("<HHHHHIII", 20, 1, 0, 0, 0x21, crc, size, len(data))
    local = struct.pack("<I", 0x04034B50) + common + struct.pack("<HH", len(name), 0) + name + bytes(encrypted)
    central = struct.pack("<IH", 0x02014B50, 20) + common + struct.pack("<HHHHHII", len(name), 0, 0, 0, 0, 0, 0) + name
    end = struct.pack("<IHHHHIIH", 0x06054B50, 0, 0, 1, 1, len(central), len(local), 0)
    archive = local + central + end
    assert len(archive) == length
    return archive


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body, headers=()):
        self.send_response(code)
        for key, value in headers:
            self.send_header(key, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def error(self, code, message):
        self.reply(code, json.dumps({"result": str(code), "message": message}).encode(), [("Content-Type", "application/json")])

    def do_GET(self):
        path = unquote(urlsplit(self.path).path)
        name = os.path.basename(path)
        if path == "/mespro.zip" and self.server.library:
            with open(self.server.library, "rb") as f:
                data = zip_encrypted("mespro.dll", f.read(), lambda length: hashlib.md5(str(length).encode()).hexdigest())
        else:
            file = os.path.realpath(os.path.join(self.server.root, path.lstrip("/")))
            if not file.startswith(self.server.root + os.sep) or not os.path.isfile(file):
                return self.error(404, "File not found: " + path)
            with open(file, "rb") as f:
                data = f.read()
        self.reply(200, data, [("CRC32", str(zlib.crc32(data))), ("SERVERRESPONSECODE", "0"),
                               ("Content-Disposition", 'attachment; filename="%s"' % quote(name)),
                               ("Content-Type", "application/octet-stream")])

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        header = lambda key: unquote(self.headers.get(key, ""))
        checksum = zlib.crc32(body)
        if header("PROCESSEDCHECKSUM") != str(checksum):
            return self.error(409, "Checksum %s does not match the data (%d)" % (header("PROCESSEDCHECKSUM"), checksum))
        name = os.path.basename(header("FILENAME")) or "upload.dat"
        with open(os.path.join(self.server.uploads, name), "wb") as f:
            f.write(body)
        data = {"name": name, "size": len(body), "checksum": checksum, "guid": header("GUID"), "datatype": header("DATATYPE")}
        self.reply(200, json.dumps({"result": "0", "message": "", "data": data}).encode(), [("Content-Type", "application/json")])

    do_PUT = do_POST

    def log_message(self, format, *args):
        sys.stderr.write("%s %s\n" % (self.command, format % args))


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--root", required=True, help="folder of the files served")
    parser.add_argument("--uploads", required=True, help="folder where uploads are stored")
    parser.add_argument("--library", help="library file served as mespro.dll in /mespro.zip")
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.root = os.path.realpath(args.root)
    server.uploads = args.uploads
    server.library = args.library
    os.makedirs(server.uploads, exist_ok=True)
    print("Serving on http://127.0.0.1:%d/" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
