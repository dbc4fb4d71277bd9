#!/usr/bin/env python3
"""Plays the browser extension against calrizo-host.

Starts calrizo-host (its path as the first argument, else CALRIZO_HOST), writes each JSON line read
from stdin to it as a native-messaging frame (4-byte little-endian length, UTF-8 JSON) and prints
every frame it answers as one JSON line. A string "@file:PATH" anywhere in a line is replaced by the
file's bytes in base64 (a WAV clip for audio.transcribe); a frame without an id gets the next number,
and a line that is not JSON goes as it is.
Picture frames are printed without their data, which goes to PICTURES (default: the current folder)
as ID-INDEX.bin once its last piece came. When stdin ends, the script waits (up to WAIT seconds, default 60)
until every frame it sent is answered, with the pictures its answer lists, then closes the host's stdin (the browser leaving) and waits for the host to
end; with LEAVE=1 it closes at once, leaving mid-request.

  printf '%s\n' '{"type":"status"}' | python3 stubs/browser/play.py $HOST
"""
import base64, json, os, struct, subprocess, sys, threading

def expand(node):
    if isinstance(node, str) and node.startswith("@file:"):
        with open(node[6:], "rb") as f:
            return base64.b64encode(f.read()).decode("ascii")
    if isinstance(node, dict):
        return {k: expand(v) for k, v in node.items()}
    if isinstance(node, list):
        return [expand(v) for v in node]
    return node

answered = set()
waiting = {}  # id -> pictures still to come after its response
done = threading.Condition()

def read_frames(out, pictures):
    parts = {}
    while True:
        head = out.read(4)
        if len(head) < 4:
            return
        frame = json.loads(out.read(struct.unpack("<I", head)[0]))
        if frame.get("type") == "image":
            key = (str(frame.get("id")), frame.get("index"))
            parts.setdefault(key, []).append(base64.b64decode(frame.pop("data", "")))
            if frame.get("seq", 0) + 1 >= frame.get("of", 1):
                path = os.path.join(pictures, "%s-%s.bin" % key)
                with open(path, "wb") as f:
                    f.write(b"".join(parts.pop(key)))
                frame["saved"] = path
                with done:
                    waiting[key[0]] = waiting.get(key[0], 1) - 1
                    if waiting[key[0]] <= 0:
                        answered.add(json.dumps(frame.get("id")))
                    done.notify_all()
        print(json.dumps(frame), flush=True)
        if frame.get("type") == "response":
            # A reply counts as answered once the pictures its result lists have come too.
            images = ((frame.get("result") or {}).get("output") or {}).get("images") if isinstance(frame.get("result"), dict) else None
            with done:
                key = str(frame.get("id"))
                waiting[key] = waiting.get(key, 0) + (len(images) if isinstance(images, list) else 0)
                if waiting[key] <= 0:
                    answered.add(json.dumps(frame.get("id")))
                done.notify_all()

def main():
    host = sys.argv[1] if len(sys.argv) > 1 else os.environ.get("CALRIZO_HOST", "calrizo-host")
    pictures = os.environ.get("PICTURES", ".")
    proc = subprocess.Popen([host], stdin=subprocess.PIPE, stdout=subprocess.PIPE)
    reader = threading.Thread(target=read_frames, args=(proc.stdout, pictures), daemon=True)
    reader.start()
    number = 0
    sent = set()
    for line in sys.stdin:
        if not line.strip():
            continue
        try:
            frame = expand(json.loads(line))
        except ValueError:
            # Not JSON: sent as it is, the way a broken extension would.
            data = line.strip().encode("utf-8")
        else:
            if isinstance(frame, dict) and "id" not in frame:
                number += 1
                frame["id"] = number
            data = json.dumps(frame).encode("utf-8")
            if isinstance(frame, dict):
                sent.add(json.dumps(frame["id"]))
        proc.stdin.write(struct.pack("<I", len(data)) + data)
        proc.stdin.flush()
    if os.environ.get("LEAVE") != "1":
        with done:
            done.wait_for(lambda: sent <= answered or not reader.is_alive(), float(os.environ.get("WAIT", "60")))
    proc.stdin.close()
    code = proc.wait()
    reader.join(5)
    print(json.dumps({"host": "ended", "code": code}), flush=True)

if __name__ == "__main__":
    main()
