#!/usr/bin/env python3
"""Stand-in for the optional AI backend ("the Docker speech service") that
VideoCut.Core/src/Ai/AiBackendClient.cs talks to at AI_BACKEND_URL (default http://localhost:8420).

The real service can't be had here, so this serves the same routes with local programs:
  GET  /health               which of the services below can run on this machine
  POST /api/transcribe       multipart `file` (+ `language`): Debian's pocketsphinx (en-us model),
                             words grouped into segments at pauses longer than 0.6 s
  POST /api/analyze/fillers  multipart `file` (+ `filler_words`, `threshold`): the recognised words
                             (or runs of words) that are filler words, at or above the confidence threshold
  POST /api/analyze/silences multipart `file` (+ `threshold_db`, `min_duration`): ffmpeg silencedetect
  POST /api/tts/generate     JSON {text, language, voice, speed}: a WAV from espeak-ng
  POST /api/llm/command      JSON {command, timelineState}: NDJSON, one {"result": {actions, explanation,
                             confidence}} line; the actions are read off the command's words (no language model),
                             times and clips ("clip 2") from timelineState; "cut silences" removes the ranges in
                             its `silences` (or `silenceRanges`) list, latest first
  POST /api/llm/chat         JSON {message, system}: {response}, said from what the message asks (no language model)
Errors answer non-2xx with {"detail": "..."}. The client sends JSON bodies chunked (no Content-Length)
and multipart field names unquoted; both are read here by hand.

Usage: python3 server.py [port]   (default 8420; listens on 127.0.0.1)
"""
import json
import os
import re
import shutil
import subprocess
import sys
import tempfile
import wave
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

VERSION = "0.1-stand-in"
PAUSE = 0.6  # seconds of silence between words that start a new segment
DEFAULT_FILLERS = "um,uh,erm,like,you know,so,actually,basically"
# BackendTts's language codes whose espeak-ng voice has another name.
ESPEAK_LANG = {"en": "en-us", "fr": "fr-fr", "zh-cn": "cmn", "zh": "cmn"}
FILTERS = ["None", "Vivid", "Warm", "Cool", "Cinematic", "Faded", "Vintage", "Sepia", "Mono", "Noir"]
TRANSITIONS = ["Dissolve", "SlideLeft", "SlideRight", "SlideUp", "SlideDown", "PushLeft", "PushRight", "PushUp",
               "PushDown", "WipeLeft", "WipeRight", "WipeUp", "WipeDown", "ZoomIn", "ZoomOut", "DipToBlack",
               "DipToWhite"]


class ApiError(Exception):
    def __init__(self, status, detail):
        super().__init__(detail)
        self.status, self.detail = status, detail


def espeak_voices():
    out = subprocess.run(["espeak-ng", "--voices"], capture_output=True, text=True).stdout
    return {line.split()[1] for line in out.splitlines()[1:] if len(line.split()) > 1}


def services():
    have = lambda exe: shutil.which(exe) is not None
    found = []
    if have("ffmpeg") and have("pocketsphinx_continuous"):
        found += ["transcribe", "fillers"]
    if have("ffmpeg"):
        found.append("silences")
    if have("espeak-ng"):
        found.append("tts")
    return found + ["llm"]


# ---- request bodies -------------------------------------------------------------------------------

def read_body(handler):
    if "chunked" in handler.headers.get("Transfer-Encoding", "").lower():
        body = b""
        while True:
            size = int(handler.rfile.readline().split(b";")[0].strip() or b"0", 16)
            if size == 0:
                while handler.rfile.readline().strip():  # trailers up to the blank line
                    pass
                return body
            body += handler.rfile.read(size)
            handler.rfile.readline()  # the CRLF after each chunk
    return handler.rfile.read(int(handler.headers.get("Content-Length") or 0))


def header_params(value):
    """`form-data; name=file; filename="a.wav"` -> {"name": "file", "filename": "a.wav"}, quotes optional."""
    return {k.lower(): v.strip().strip('"') for k, v in re.findall(r';\s*([\w*]+)\s*=\s*("[^"]*"|[^;]*)', value)}


def multipart(handler, body):
    """Form fields as {name: (filename or None, bytes)}."""
    ctype = handler.headers.get("Content-Type", "")
    boundary = header_params(ctype).get("boundary")
    if not ctype.lower().startswith("multipart/form-data") or not boundary:
        raise ApiError(422, "expected a multipart/form-data body")
    fields = {}
    for part in body.split(b"--" + boundary.encode())[1:]:
        if part.startswith(b"--"):
            break  # the closing delimiter
        head, _, data = part.lstrip(b"\r\n").partition(b"\r\n\r\n")
        if data.endswith(b"\r\n"):
            data = data[:-2]
        for line in head.decode("utf-8", "replace").split("\r\n"):
            if line.lower().startswith("content-disposition:"):
                p = header_params(line)
                if "name" in p:
                    fields[p["name"]] = (p.get("filename"), data)
    return fields


def number(fields, name, default):
    if name not in fields or not fields[name][1].strip():
        return default
    try:
        return float(fields[name][1])
    except ValueError:
        raise ApiError(422, "%s must be a number" % name)


def text_field(fields, name):
    return fields[name][1].decode("utf-8", "replace").strip() if name in fields else ""


# ---- audio ----------------------------------------------------------------------------------------

def speech_wav(fields, folder):
    """The uploaded `file` as 16 kHz mono s16 WAV (what pocketsphinx reads) and its duration."""
    if "file" not in fields or not fields["file"][1]:
        raise ApiError(422, "the form field `file` is missing")
    src, wav = os.path.join(folder, "upload"), os.path.join(folder, "speech.wav")
    with open(src, "wb") as fh:
        fh.write(fields["file"][1])
    run = subprocess.run(["ffmpeg", "-v", "error", "-y", "-i", src, "-vn", "-ac", "1", "-ar", "16000",
                          "-c:a", "pcm_s16le", wav], capture_output=True, text=True)
    if run.returncode != 0:
        raise ApiError(422, "can't read the audio: " + (run.stderr.strip() or "ffmpeg failed"))
    with wave.open(wav) as w:
        return wav, w.getnframes() / w.getframerate()


def recognise(wav):
    """pocketsphinx's words as (word, start, end, probability), fillers and silences left out."""
    run = subprocess.run(["pocketsphinx_continuous", "-infile", wav, "-time", "yes", "-logfn", os.devnull],
                         capture_output=True, text=True)
    if run.returncode != 0:
        raise ApiError(500, "pocketsphinx failed: " + run.stderr.strip()[-300:])
    words = []
    for line in run.stdout.splitlines():
        parts = line.split()
        try:
            word, t0, t1, p = parts[0], float(parts[1]), float(parts[2]), float(parts[3])
        except (IndexError, ValueError):
            continue  # an utterance's hypothesis line
        if word[0] not in "<[+":  # <s>, </s>, <sil>, [NOISE], ++UH++
            words.append((re.sub(r"\(\d+\)$", "", word), t0, t1, p))
    return words


def transcribe(fields):
    language = text_field(fields, "language").lower()
    if language not in ("", "auto") and not language.startswith("en"):
        raise ApiError(422, "this stand-in recognises English only (pocketsphinx en-us), not '%s'" % language)
    with tempfile.TemporaryDirectory() as folder:
        wav, duration = speech_wav(fields, folder)
        words = recognise(wav)
    groups = []
    for w in words:
        if not groups or w[1] - groups[-1][-1][2] > PAUSE:
            groups.append([])
        groups[-1].append(w)
    segments = [{"id": i, "text": " ".join(w[0] for w in g), "start": g[0][1], "end": g[-1][2], "speaker": "",
                 "words": [{"word": w, "start": t0, "end": t1, "probability": p} for w, t0, t1, p in g]}
                for i, g in enumerate(groups)]
    return {"text": " ".join(s["text"] for s in segments), "language": "en", "duration": round(duration, 3),
            "segments": segments}


def fillers(fields):
    wanted = [f.lower().split() for f in (text_field(fields, "filler_words") or DEFAULT_FILLERS).split(",")]
    wanted = sorted((f for f in wanted if f), key=len, reverse=True)  # "you know" before "you"
    threshold = number(fields, "threshold", 0.6)
    with tempfile.TemporaryDirectory() as folder:
        words = recognise(speech_wav(fields, folder)[0])
    hits, i = [], 0
    while i < len(words):
        run = next((f for f in wanted if [w[0].lower() for w in words[i:i + len(f)]] == f), None)
        if run is None:
            i += 1
            continue
        found = words[i:i + len(run)]
        confidence = min(w[3] for w in found)
        if confidence >= threshold:
            hits.append({"word": " ".join(w[0] for w in found), "start": found[0][1], "end": found[-1][2],
                         "confidence": confidence})
        i += len(run)
    return {"fillers": hits}


def silences(fields):
    threshold_db, min_duration = number(fields, "threshold_db", -35), number(fields, "min_duration", 0.5)
    with tempfile.TemporaryDirectory() as folder:
        wav, duration = speech_wav(fields, folder)
        run = subprocess.run(["ffmpeg", "-hide_banner", "-nostats", "-i", wav, "-af",
                              "silencedetect=noise=%gdB:d=%g" % (threshold_db, min_duration), "-f", "null", "-"],
                             capture_output=True, text=True)
    if run.returncode != 0:
        raise ApiError(500, "ffmpeg silencedetect failed: " + run.stderr.strip()[-300:])
    found, start = [], None
    for m in re.finditer(r"silence_(start|end): (-?[\d.]+)", run.stderr):
        if m.group(1) == "start":
            start = max(0.0, float(m.group(2)))
        elif start is not None:
            found.append((start, float(m.group(2))))
            start = None
    if start is not None:  # silent to the end of the file
        found.append((start, duration))
    return {"silences": [{"start": round(s, 3), "end": round(e, 3), "duration": round(e - s, 3)} for s, e in found]}


def tts(req):
    text = str(req.get("text") or "").strip()
    if not text:
        raise ApiError(422, "text is empty")
    language = str(req.get("language") or "en").lower()
    voice = ESPEAK_LANG.get(language, language)
    if voice not in espeak_voices():
        raise ApiError(422, "no espeak-ng voice for language '%s'" % language)
    variant = {"female": "+f3", "male": "+m3"}.get(str(req.get("voice") or "female").lower())
    if variant is None:
        raise ApiError(422, "voice must be 'female' or 'male'")
    try:
        wpm = round(175 * float(req.get("speed") or 1.0))  # espeak-ng speaks 175 words a minute at speed 1
    except (TypeError, ValueError):
        raise ApiError(422, "speed must be a number")
    with tempfile.TemporaryDirectory() as folder:
        out = os.path.join(folder, "speech.wav")
        run = subprocess.run(["espeak-ng", "-v", voice + variant, "-s", str(min(max(wpm, 80), 450)), "-w", out],
                             input=text, capture_output=True, text=True)
        if run.returncode != 0 or not os.path.exists(out):
            raise ApiError(500, "espeak-ng failed: " + run.stderr.strip())
        with open(out, "rb") as fh:
            return fh.read()


# ---- commands: actions read off the command's words -----------------------------------------------

TIME = r"(\d+(?::\d{1,2}){0,2}(?:\.\d+)?)"


def seconds(s):
    value = 0.0
    for part in s.split(":"):
        value = value * 60 + float(part)
    return value


def after(pattern, clause, default=None):
    """The time written after `pattern` ("at 1:05" -> 65.0), else the default."""
    m = re.search(pattern + r"\s*" + TIME, clause)
    return seconds(m.group(1)) if m else default


def first_number(clause):
    m = re.search(r"(-?\d+(?:\.\d+)?)\s*(%?)", clause)
    return None if m is None else float(m.group(1)) / (100 if m.group(2) else 1)


def words_after(keyword, text):
    """What is written after the keyword, less its time and place phrases: the text of a title or a marker."""
    rest = re.sub(r"(?i)^.*?\b" + keyword + r"\b", "", text)
    rest = re.sub(r"(?i)\b(at|for|from)\s*" + TIME + r"\s*(s|sec|secs|seconds)?\b|\b(at|on|in)\s+(the\s+)?"
                  r"(top|bottom|center|centre|middle)\b", "", rest)
    return re.sub(r"(?i)^\s*(called|named|labell?ed|saying|that says|reading)\b", "", rest.strip()).strip(" :\"'")


def silence_ranges(state):
    for key in ("silences", "silenceRanges", "silence_ranges"):
        for r in state.get(key) or []:
            s, e = (r.get("start"), r.get("end")) if isinstance(r, dict) else (r[0], r[1])
            yield float(s), float(e)


def clause_actions(clause, text, state):
    """The actions one clause asks for (None when it asks for nothing this reader knows).
    `clause` is lower case; `text` is the same clause as written, for text and labels."""
    playhead = float(state.get("playhead") or 0)
    duration = float(state.get("duration") or 0)
    words = set(re.findall(r"[a-z]+", clause))
    if "silence" in clause and words & {"cut", "remove", "delete", "trim", "drop"}:
        # Later ranges first, so each removal leaves the earlier times where they were.
        return [{"type": "remove_range", "params": {"start": s, "end": e}}
                for s, e in sorted(silence_ranges(state), reverse=True)]
    if re.search(r"\badd\b.*\b(text|title|caption)\b", clause):
        params = {"text": words_after("(text|title|caption)", text) or "Text",
                  "start": after(r"\bat", clause, playhead), "duration": after(r"\bfor", clause, 3)}
        pos = re.search(r"\b(top|bottom|center|centre)\b", clause)
        if pos:
            params["position"] = pos.group(1).replace("centre", "center")
        return [{"type": "add_text", "params": params}]
    if "marker" in words:
        return [{"type": "add_marker", "params": {"time": after(r"\bat", clause, playhead),
                                                  "label": words_after("marker", text) or "Marker"}}]
    rng = re.search(r"\bfrom\s*" + TIME + r"\s*(?:s|sec|seconds)?\s*(?:to|until|-)\s*" + TIME, clause)
    if rng and words & {"cut", "remove", "delete"}:
        return [{"type": "remove_range", "params": {"start": seconds(rng.group(1)), "end": seconds(rng.group(2))}}]
    edge = re.search(r"\b(first|last)\s+" + TIME, clause)
    if edge and words & {"cut", "remove", "delete", "trim", "drop"}:
        n = seconds(edge.group(2))
        s, e = (0, n) if edge.group(1) == "first" else (max(0, duration - n), duration)
        return [{"type": "remove_range", "params": {"start": s, "end": e}}]
    if words & {"split", "cut"}:
        return [{"type": "split", "params": {"time": after(r"\bat", clause, playhead)}}]
    if "ripple" in words and words & {"delete", "remove"}:
        return [{"type": "ripple_delete"}]
    if words & {"delete", "remove"}:
        return [{"type": "delete"}]
    if "mute" in words:
        return [{"type": "mute"}]
    if words & {"duplicate", "copy"}:
        return [{"type": "duplicate"}]
    if "fade" in words:
        params = {"fade_" + kind: float(n or 1) for kind, n in
                  re.findall(r"fade[ -]?(in|out)\b(?:\D*?(\d+(?:\.\d+)?))?", clause)}
        return [{"type": "fade", "params": params or {"fade_in": 1.0, "fade_out": 1.0}}]
    if words & {"speed", "slow", "faster", "slower"} and first_number(clause):
        return [{"type": "set_speed", "params": {"speed": first_number(clause)}}]
    if words & {"volume", "louder", "quieter", "gain"} and first_number(clause) is not None:
        return [{"type": "adjust_volume", "params": {"volume": first_number(clause)}}]
    colour = {k: float(v) for k, v in re.findall(
        r"\b(brightness|contrast|saturation|temperature|blur)\b\D*?(-?\d+(?:\.\d+)?)", clause)}
    if colour:
        return [{"type": "adjust_color", "params": colour}]
    squashed = clause.replace(" ", "")
    kind = next((t for t in TRANSITIONS if t.lower() in squashed), None)
    if "transition" in words or kind:
        return [{"type": "add_transition", "params": {"transition": kind or "Dissolve",
                                                      "duration": first_number(clause) or 0.5}}]
    look = next((f for f in FILTERS if f.lower() in words), None)
    if look and words & {"filter", "look", "make", "apply", "grade"}:
        return [{"type": "apply_filter", "params": {"filter": look}}]
    if "trim" in words:
        params = {k: v for k, v in (("start", after(r"\bstart\b(?:\s*to)?", clause)),
                                    ("end", after(r"\bend\b(?:\s*to)?", clause))) if v is not None}
        return [{"type": "trim", "params": params}] if params else None
    to = after(r"\bmove\b.*?\bto", clause)
    if to is not None:
        return [{"type": "move_clip", "params": {"to_time": to}}]
    return None


def command(req):
    text = str(req.get("command") or "")
    state = req.get("timelineState") if isinstance(req.get("timelineState"), dict) else {}
    clips = sorted((c for t in state.get("tracks") or [] for c in t.get("clips") or []),
                   key=lambda c: c.get("start") or 0)
    quoted = re.findall(r'"([^"]*)"', text)
    masked = re.sub(r'"[^"]*"', lambda m: "\0%d\0" % (text[:m.start()].count('"') // 2), text)
    actions, understood, missed = [], [], []
    for part in filter(None, (p.strip() for p in re.split(r"\s*(?:,|;|\.\s|\bthen\b|\band\b)\s*", masked))):
        written = re.sub(r"\0(\d+)\0", lambda m: quoted[int(m.group(1))], part)
        target = re.search(r"\bclip\s*(\d+)\b", part.lower())
        bare = re.sub(r"(?i)\bclip\s*\d+\b", "", written)  # "clip 2" names the target, not a value
        found = clause_actions(bare.lower(), bare, state)
        if found is None:
            missed.append(written)
            continue
        for a in found:
            if target and 0 < int(target.group(1)) <= len(clips) and a["type"] not in ("add_text", "add_marker",
                                                                                        "remove_range"):
                a["target"] = clips[int(target.group(1)) - 1].get("id")
            a.setdefault("params", {})
        actions += found
        understood.append(written)
    if not understood:
        return {"actions": [], "explanation": "I couldn't read an edit from \"%s\". I understand commands like "
                "\"split at 3\", \"add text Hello at 2\", \"cut silences\", \"remove from 1:00 to 1:05\", "
                "\"set speed 1.5\", \"fade in 1\", \"apply filter warm\"." % text.strip(), "confidence": 0.0}
    said = "; ".join("%s%s%s" % (a["type"], " on clip " + a["target"] if a.get("target") else "",
                                 " (%s)" % ", ".join("%s=%s" % kv for kv in a["params"].items()) if a["params"] else "")
                     for a in actions) or "nothing to do"
    if "silence" in text.lower() and not list(silence_ranges(state)):
        said += " (the timeline state lists no silence ranges to cut)"
    explanation = "Understood %d of %d part(s): %s." % (len(understood), len(understood) + len(missed), said)
    if missed:
        explanation += " Not understood: " + ", ".join('"%s"' % m for m in missed) + "."
    confidence = round(0.9 * len(understood) / (len(understood) + len(missed)) * (1 if actions else 0.5), 2)
    return {"actions": actions, "explanation": explanation, "confidence": confidence}


def chat(req):
    message = str(req.get("message") or "").strip()
    if not message:
        raise ApiError(422, "message is empty")
    result = command({"command": message, "timelineState": {}})
    reply = ("Read as an edit: %s (This stand-in has no language model; send it as a command to get the actions.)"
             % result["explanation"] if result["actions"] else
             "This stand-in has no language model, so it can't answer \"%s\" (%d word(s)). It reads editing "
             "commands such as \"split at 3\" or \"add text Hello\"." % (message, len(message.split())))
    if req.get("system"):
        reply += " (System prompt of %d characters noted.)" % len(str(req["system"]))
    return {"response": reply}


# ---- HTTP -----------------------------------------------------------------------------------------

class Handler(BaseHTTPRequestHandler):
    def send(self, status, body, ctype="application/json"):
        if not isinstance(body, bytes):
            body = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path.split("?")[0].rstrip("/") != "/health":
            return self.send(404, {"detail": "Not Found"})
        found = services()
        models = (["pocketsphinx en-us"] if "transcribe" in found else []) + (["espeak-ng"] if "tts" in found else [])
        self.send(200, {"available": bool(found), "services": found, "models": models + ["command reader"],
                        "gpuAvailable": False, "version": VERSION})

    def do_POST(self):
        route = self.path.split("?")[0].rstrip("/")
        try:
            body = read_body(self)
            if route in ("/api/transcribe", "/api/analyze/fillers", "/api/analyze/silences"):
                fields = multipart(self, body)
                handler = {"/api/transcribe": transcribe, "/api/analyze/fillers": fillers,
                           "/api/analyze/silences": silences}[route]
                return self.send(200, handler(fields))
            if route not in ("/api/tts/generate", "/api/llm/command", "/api/llm/chat"):
                return self.send(404, {"detail": "Not Found"})
            try:
                req = json.loads(body or b"{}")
            except ValueError as e:
                raise ApiError(422, "the body is not JSON: %s" % e)
            if not isinstance(req, dict):
                raise ApiError(422, "the body must be a JSON object")
            if route == "/api/tts/generate":
                return self.send(200, tts(req), "audio/wav")
            if route == "/api/llm/chat":
                return self.send(200, chat(req))
            self.send(200, (json.dumps({"result": command(req)}, ensure_ascii=False) + "\n").encode(),
                      "application/x-ndjson")
        except ApiError as e:
            self.send(e.status, {"detail": e.detail})
        except Exception as e:  # a fault of this stand-in: tell the client rather than drop the connection
            self.send(500, {"detail": "%s: %s" % (type(e).__name__, e)})


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8420
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("AI backend stand-in on http://127.0.0.1:%d" % port, flush=True)
    server.serve_forever()
