#!/usr/bin/env python3
"""Stand-in for the browser's side of native messaging.

Starts the host program given on the command line (e.g. `mono src/bin/Debug/net48/GalviNia.exe`),
sends it each line of standard input as one JSON command, framed as the browser frames it
(4-byte little-endian length, then UTF-8 JSON), waits for the framed reply and prints it as one
line of JSON. When the input ends it closes the program's standard input, which ends the program.
"""
import json
import struct
import subprocess
import sys


def read_reply(stream):
    header = stream.read(4)
    if len(header) < 4:
        return None
    (length,) = struct.unpack("<I", header)
    return json.loads(stream.read(length).decode("utf-8"))


def main():
    if len(sys.argv) < 2:
        sys.exit("usage: browser.py PROGRAM [ARGS...] < commands.jsonl")
    host = subprocess.Popen(sys.argv[1:], stdin=subprocess.PIPE, stdout=subprocess.PIPE)
    for line in sys.stdin:
        if not line.strip():
            continue
        data = json.dumps(json.loads(line), ensure_ascii=False).encode("utf-8")
        host.stdin.write(struct.pack("<I", len(data)) + data)
        host.stdin.flush()
        reply = read_reply(host.stdout)
        if reply is None:
            break
        print(json.dumps(reply, ensure_ascii=False), flush=True)
    host.stdin.close()
    sys.exit(host.wait())


if __name__ == "__main__":
    main()
