#!/usr/bin/env python3
"""Stand-in for QuataRel (quatarel.cloud), the paid AI service that VideoCut.Core's
QuataRelClient talks to: an OpenAI-compatible REST API under /v1 and an MCP JSON-RPC
endpoint at /mcp, both behind one key. Point the app at it with
VIDEOCUT_QUATAREL_URL=http://127.0.0.1:<port>/v1 (the client derives /mcp from it).

  POST /mcp                        JSON-RPC tools/call (no initialize needed; initialize and
                                   tools/list answer too): get_balance, list_models,
                                   create_image, create_video, get_video
  POST /v1/chat/completions        a plain stand-in chat model: it answers from the request
                                   itself, in the JSON shape each AiStudio helper asks for, and
                                   with tool calls (from the offered tools) for the agent
  POST /v1/images/generations      PNG/JPEG pictures drawn with ffmpeg from the prompt
  POST /v1/videos                  a video task (same as create_video)
  GET  /v1/videos/{id}/content     the finished MP4 (ffmpeg: colour from the prompt, moving
  GET  /v1/videos/{id}/last_frame  caption, first frame when given, AAC tone when audio)
  GET  /files/<name>               result URLs handed out above (like signed CDN links: no key)

Keys: `Authorization: Bearer <key>`; any non-empty key works and starts with $10.00.
  test-NNN        every call answers status NNN (401, 402, 403 = ip_not_allowed, 429, 500 ...)
  ...usd<X>...    e.g. mykey-usd0.05: the key starts with a balance of $X
  ...cap<X>...    e.g. mykey-cap1: the key reports key_daily_cap_usd X and refuses (402)
                  spending above X
Generations cost what the model list says and come off the balance; a call that costs more
than is left answers 402. A video prompt containing the word "fail" ends as a failed task
(error.code generation_failed). Videos go queued -> processing -> completed over a few polls.

Usage: python3 server.py [port]   (default 8425; listens on 127.0.0.1)
"""
import base64
import json
import math
import os
import re
import shutil
import signal
import subprocess
import sys
import tempfile
import threading
import time
import uuid
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

FONT = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"
WORK = tempfile.mkdtemp(prefix="quatarel-stub-")
LOCK = threading.Lock()

# ------------------------------------------------------------------ catalogue and prices

CHAT_MODELS = {"deepseek-v4-1-flash": (0.27, 1.10), "deepseek-v4-1-flash-economy": (0.14, 0.55)}  # USD per 1M in/out
# USD per image, per large image, per input image beyond the free ones; sizes offered.
IMAGE_MODELS = {
    "seedream-5.5": (0.0160, 0.0320, 0.0020, ["1K", "1.5K", "2K", "4K"]),
    "seedream-5.0-flash": (0.0144, 0.0288, 0.0015, ["1K", "1.5K", "2K"]),
    "seedream-5.0-lite": (0.0252, 0.0400, 0.0020, ["2K", "4K"]),
    "seedream-5.0-pro": (0.0360, 0.0600, 0.0030, ["1K", "1.5K", "2K", "4K"]),
}
# The client's static table (USD per second at 480p/720p/1080p), published here per 1M video
# tokens so that the client's live estimate and its static one agree.
VIDEO_PER_SECOND = {
    "seedance-2.0-mini": (0.0202, 0.0454, None),
    "dreamina-seedance-2-0-fast": (0.0349, 0.0786, None),
    "seedance-2.5-flash": (0.0638, 0.1436, None),
    "seedance-2-0": (0.0638, 0.1436, 0.3555),
    "Seedance-2.5": (0.0976, 0.2196, 0.5402),
}
TOKENS_PER_SECOND = {"480p": 10200, "720p": 21600, "1080p": 48600}
RATIOS = ["16:9", "9:16", "1:1", "4:3", "3:4", "21:9"]


def video_rates(model):
    """USD per 1M video tokens by resolution, for the resolutions the model has."""
    per_second = VIDEO_PER_SECOND[model]
    return {res: round(p / TOKENS_PER_SECOND[res] * 1e6, 4) for res, p in zip(["480p", "720p", "1080p"], per_second) if p}


def list_models():
    models = [{"id": m, "kind": "chat", "name": m, "pricing": {"input_per_1m": i, "output_per_1m": o}}
              for m, (i, o) in CHAT_MODELS.items()]
    for m, (price, large, inp, sizes) in IMAGE_MODELS.items():
        models.append({"id": m, "kind": "image", "name": m.replace("-", " ").title(),
                       "image": {"sizes": sizes, "output_formats": ["png", "jpeg"], "max_input_images": 10,
                                 "max_images_per_request": 4, "large_above_pixels": 2048 * 2048, "free_input_images": 1,
                                 "pixels": [1024 * 1024 * 0.9, 4096 * 4096]},
                       "pricing": {"image": price, "image_large": large, "image_input": inp}})
    for m in VIDEO_PER_SECOND:
        models.append({"id": m, "kind": "video", "name": m, "max_seconds": max_seconds(m),
                       "pricing": {"video_per_1m_tokens": {"standard": video_rates(m)}}})
    return {"models": models}


def max_seconds(model):
    return 30 if ("2.5" in model or "2-5" in model) else 15


# ------------------------------------------------------------------ accounts

class ApiError(Exception):
    def __init__(self, status, message, code=None):
        super().__init__(message)
        self.status, self.message = status, message
        self.code = code or {400: "invalid_request", 401: "invalid_api_key", 402: "insufficient_balance",
                             403: "ip_not_allowed", 404: "not_found", 429: "rate_limited"}.get(status, "error")


ACCOUNTS = {}  # key -> {"balance", "cap", "spent", "day"}


def account(key):
    m = re.fullmatch(r"test-(\d{3})", key)
    if m:
        status = int(m.group(1))
        raise ApiError(status, {401: "Invalid API key.", 402: "Insufficient balance.", 403: "Requests from this IP are not allowed.",
                                429: "Too many requests."}.get(status, f"Test error {status}."))
    with LOCK:
        if key not in ACCOUNTS:
            usd, cap = re.search(r"usd(\d+(?:\.\d+)?)", key), re.search(r"cap(\d+(?:\.\d+)?)", key)
            ACCOUNTS[key] = {"balance": float(usd.group(1)) if usd else 10.0, "cap": float(cap.group(1)) if cap else None,
                             "spent": 0.0, "day": time.strftime("%Y-%m-%d")}
        return ACCOUNTS[key]


def charge(key, cost):
    """Takes cost off the key's balance, or refuses with 402 when it can't pay."""
    acc = account(key)
    with LOCK:
        if acc["day"] != time.strftime("%Y-%m-%d"):
            acc["day"], acc["spent"] = time.strftime("%Y-%m-%d"), 0.0
        if cost > acc["balance"] + 1e-12:
            raise ApiError(402, f"This call costs ${cost:.4f} but the balance is ${acc['balance']:.4f}.")
        if acc["cap"] is not None and acc["spent"] + cost > acc["cap"]:
            raise ApiError(402, f"This key's daily cap of ${acc['cap']:.2f} is reached.", "daily_cap_reached")
        acc["balance"] -= cost
        acc["spent"] += cost


def refund(key, cost):
    acc = account(key)
    with LOCK:
        acc["balance"] += cost
        acc["spent"] -= cost


def get_balance(key):
    acc = account(key)
    out = {"balance_usd": round(acc["balance"], 6)}
    if acc["cap"] is not None:
        out["key_daily_cap_usd"] = acc["cap"]
    return out


# ------------------------------------------------------------------ pictures and videos (ffmpeg)

COLOURS = {"red": "C62828", "orange": "EF6C00", "yellow": "F9A825", "green": "2E7D32", "blue": "1565C0", "purple": "6A1B9A",
           "pink": "D81B60", "brown": "6D4C41", "black": "111111", "white": "EEEEEE", "gray": "757575", "grey": "757575",
           "gold": "C9A227", "silver": "A0A4A8", "teal": "00796B", "cyan": "00ACC1", "magenta": "AD1457", "navy": "1A237E",
           "sunset": "E8663D", "sunrise": "F29E4C", "ocean": "1E6FA8", "sea": "1E6FA8", "sky": "4A90C8", "forest": "2E6B34",
           "night": "101830", "fire": "D84315", "snow": "DCE6EE", "desert": "C8A063", "sand": "D8B27A", "grass": "4CAF50"}


def colour_for(prompt):
    for word in re.findall(r"[a-z]+", prompt.lower()):
        if word in COLOURS:
            return COLOURS[word]
    h = zlib.crc32(prompt.encode()) % 360 / 60.0  # no colour word: a hue from the prompt, darkish
    x = 1 - abs(h % 2 - 1)
    r, g, b = [(1, x, 0), (x, 1, 0), (0, 1, x), (0, x, 1), (x, 0, 1), (1, 0, x)][int(h) % 6]
    return "".join(f"{int(40 + 140 * c):02X}" for c in (r, g, b))


def text_colour(hexrgb):
    r, g, b = (int(hexrgb[i:i + 2], 16) for i in (0, 2, 4))
    return "black" if 0.299 * r + 0.587 * g + 0.114 * b > 150 else "white"


def wrap(text, width):
    lines, line = [], ""
    for word in text.split():
        if line and len(line) + 1 + len(word) > width:
            lines.append(line)
            line = word
        else:
            line = (line + " " + word).strip()
    return "\n".join(lines + [line])[:600]


def ratio_of(ratio):
    m = re.fullmatch(r"(\d+(?:\.\d+)?):(\d+(?:\.\d+)?)", ratio or "")
    return (float(m.group(1)), float(m.group(2))) if m else (16.0, 9.0)


def image_dims(size, ratio):
    """Pixel size for a "2K"-style or "WxH" size at an aspect ratio (the client's PixelsOf)."""
    m = re.fullmatch(r"(\d+)\s*[xX]\s*(\d+)", size or "")
    if m:
        return int(m.group(1)), int(m.group(2))
    k = re.fullmatch(r"(\d+(?:\.\d+)?)[kK]", size or "")
    pixels = (1024 * float(k.group(1))) ** 2 if k else 2048 ** 2
    rw, rh = ratio_of(ratio)
    w = math.sqrt(pixels * rw / rh)
    return int(w) // 8 * 8, int(pixels / w) // 8 * 8


def video_dims(resolution, ratio):
    short = int(resolution.rstrip("p"))
    rw, rh = ratio_of(ratio)
    if rw >= rh:
        return int(short * rw / rh) // 2 * 2, short
    return short, int(short * rh / rw) // 2 * 2


def ffmpeg(args):
    res = subprocess.run(["ffmpeg", "-v", "error", "-y"] + args, capture_output=True, text=True)
    if res.returncode != 0:
        raise RuntimeError("ffmpeg failed: " + res.stderr.strip()[-400:])


def caption_filter(textfile, size, colour, y, extra=""):
    return (f"drawtext=fontfile={FONT}:textfile={textfile}:fontsize={size}:fontcolor={colour}:line_spacing={size // 4}"
            f":x=(w-text_w)/2{extra}:y={y}")


def draw_image(prompt, w, h, fmt, index, inputs, path):
    colour = colour_for(prompt)
    fs = max(12, h // 16)
    txt = path + ".txt"
    with open(txt, "w") as fh:
        fh.write(wrap(prompt, max(8, int(w * 0.8 / (fs * 0.6)))))
    label = path + ".label.txt"
    with open(label, "w") as fh:
        fh.write(f"image {index + 1} - {w}x{h}" + (f" - {inputs} input image(s)" if inputs else ""))
    vf = ",".join(["vignette", caption_filter(txt, fs, text_colour(colour), "(h-text_h)/2"),
                   caption_filter(label, max(10, h // 40), text_colour(colour), f"h-text_h-{h // 20}")])
    ffmpeg(["-f", "lavfi", "-i", f"color=c=0x{colour}:s={w}x{h}", "-frames:v", "1", "-update", "1", "-vf", vf]
           + (["-q:v", "3"] if fmt == "jpeg" else []) + [path])


def local_picture(ref, stem):
    """A data URL (or a URL of this server's /files) as a local picture file, else None."""
    if not isinstance(ref, str):
        return None
    m = re.match(r"data:[^;,]*;base64,(.*)$", ref, re.S)
    if m:
        path = os.path.join(WORK, stem)
        with open(path, "wb") as fh:
            fh.write(base64.b64decode(m.group(1)))
        return path
    m = re.match(r"https?://[^/]+/files/([\w.-]+)$", ref)
    path = os.path.join(WORK, m.group(1)) if m else None
    return path if path and os.path.exists(path) else None


def render_video(task):
    """Makes the task's MP4 and its last frame with ffmpeg."""
    w, h, s = task["width"], task["height"], task["seconds"]
    colour = colour_for(task["prompt"])
    out = os.path.join(WORK, task["id"] + ".mp4")
    fs = max(12, min(h // 14, w // 12))
    txt = out + ".txt"
    with open(txt, "w") as fh:
        fh.write(wrap(task["prompt"], max(8, int(w * 0.8 / (fs * 0.6)))))
    first = local_picture(task.get("image") or (task.get("reference_images") or [None])[0], task["id"] + "-first")
    last = local_picture(task.get("last_frame_in"), task["id"] + "-last") if first else None
    fit = f"scale={w}:{h}:force_original_aspect_ratio=increase,crop={w}:{h},setsar=1,format=yuv420p"
    inputs = (["-loop", "1", "-framerate", "24", "-t", str(s), "-i", first] if first
              else ["-f", "lavfi", "-i", f"color=c=0x{colour}:s={w}x{h}:r=24:d={s}"])
    graph = f"[0:v]{fit}" + ("" if first else ",hue=h=t*24") + "[bg]"
    if last:
        inputs += ["-loop", "1", "-framerate", "24", "-t", str(s), "-i", last]
        graph += f";[1:v]{fit}[end];[bg][end]blend=all_expr='A*(1-T/{s})+B*(T/{s})'[bg]"
    # Over a given first frame the caption moves to the lower part, on a dark box.
    graph += ";[bg]" + (caption_filter(txt, fs, "white", "h*0.75-text_h/2", "+sin(t*1.5)*w/30:box=1:boxcolor=black@0.45:boxborderw=8")
                        if first else caption_filter(txt, fs, text_colour(colour), "(h-text_h)/2", "+sin(t*1.5)*w/30")) + \
             f",drawtext=fontfile={FONT}:text='%{{pts\\:hms}}':fontsize={max(10, h // 30)}:fontcolor=white:x=w/40:y=h-text_h-h/30[v]"
    args = inputs
    if task["audio"]:
        freq = 220 + zlib.crc32(task["prompt"].encode()) % 440
        args += ["-f", "lavfi", "-i", f"sine=frequency={freq}:sample_rate=48000:duration={s}"]
    args += ["-filter_complex", graph, "-map", "[v]"]
    if task["audio"]:
        args += ["-map", f"{2 if last else 1}:a", "-c:a", "aac", "-b:a", "128k"]
    args += ["-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-r", "24", "-t", str(s),
             "-movflags", "+faststart", out]
    ffmpeg(args)
    ffmpeg(["-sseof", "-0.2", "-i", out, "-frames:v", "1", "-update", "1", os.path.join(WORK, task["id"] + "-last_frame.png")])


# ------------------------------------------------------------------ image and video jobs

def create_images(key, args, host, as_b64):
    model = args.get("model")
    if model not in IMAGE_MODELS:
        raise ApiError(400, f"Unknown image model '{model}'.")
    prompt = str(args.get("prompt") or "").strip()
    if not prompt:
        raise ApiError(400, "prompt is required.")
    price, large, inp, sizes = IMAGE_MODELS[model]
    size = args.get("size") or ("2K" if "lite" in model else "1.5K")
    if not re.fullmatch(r"\d+\s*[xX]\s*\d+", size) and size not in sizes:
        raise ApiError(400, f"{model} offers sizes {', '.join(sizes)}, not '{size}'.")
    fmt = (args.get("output_format") or "jpeg").lower()
    if fmt not in ("png", "jpeg", "jpg"):
        raise ApiError(400, f"Unknown output_format '{fmt}'.")
    n = args.get("n") or 1
    if not isinstance(n, int) or not 1 <= n <= 4:
        raise ApiError(400, "n must be 1 to 4.")
    refs = args.get("image") or []
    refs = [refs] if isinstance(refs, str) else refs
    if len(refs) > 10:
        raise ApiError(400, "At most 10 input images.")
    w, h = image_dims(size, args.get("aspect_ratio") or "1:1")
    cost = round((large if w * h > 2048 * 2048 else price) * n + max(0, len(refs) - 1) * inp, 6)
    charge(key, cost)
    data, urls = [], []
    try:
        for i in range(n):
            name = f"img-{uuid.uuid4().hex[:12]}.{'png' if fmt == 'png' else 'jpg'}"
            path = os.path.join(WORK, name)
            draw_image(prompt, w, h, "png" if fmt == "png" else "jpeg", i, len(refs), path)
            urls.append(f"http://{host}/files/{name}")
            with open(path, "rb") as fh:
                data.append({"b64_json": base64.b64encode(fh.read()).decode()} if as_b64 else {"url": urls[-1]})
    except Exception:
        refund(key, cost)
        raise
    return {"created": int(time.time()), "data": data, "urls": urls, "size": f"{w}x{h}", "usage": {"cost_usd": cost}}


TASKS = {}  # id -> task dict


def create_video(key, body):
    model = body.get("model")
    if model not in VIDEO_PER_SECOND:
        raise ApiError(400, f"Unknown video model '{model}'.")
    rates = video_rates(model)
    if body.get("draft_id"):  # promotion: the draft again, final quality
        draft = TASKS.get(body["draft_id"])
        if not draft or draft["key"] != key:
            raise ApiError(404, f"No draft '{body['draft_id']}'.")
        if not draft.get("draft") or draft["status"] != "completed":
            raise ApiError(400, "Only a completed draft can be promoted.")
        spec = {k: draft[k] for k in ("prompt", "seconds", "ratio", "audio", "seed", "image", "last_frame_in", "reference_images", "return_last_frame")}
        spec.update(resolution="1080p" if "1080p" in rates else max(rates, key=lambda r: int(r[:-1])), draft=False, draft_of=draft["id"])
    else:
        prompt = body.get("prompt")
        if not isinstance(prompt, str) or not prompt.strip():
            raise ApiError(400, "prompt is required.")
        resolution = body.get("resolution") or "720p"
        if resolution not in rates:
            raise ApiError(400, f"{model} renders {', '.join(rates)}, not {resolution}.")
        seconds = body.get("seconds", 5)
        if seconds == "auto":
            seconds = max(4, min(12, 4 + len(prompt.split()) // 8))
        if not isinstance(seconds, int) or not 4 <= seconds <= max_seconds(model):
            raise ApiError(400, f"seconds must be 4 to {max_seconds(model)} or \"auto\".")
        ratio = body.get("ratio") or "16:9"
        if ratio not in RATIOS + (["adaptive"] if max_seconds(model) == 30 else []):
            raise ApiError(400, f"Unknown ratio '{ratio}'.")
        if ratio == "adaptive":
            ratio = "16:9"
        if body.get("draft") and max_seconds(model) != 30:
            raise ApiError(400, f"{model} has no draft mode.")
        seed = body.get("seed") or zlib.crc32((prompt + str(time.time())).encode()) % 2_000_000_000 + 1
        spec = {"prompt": prompt, "seconds": seconds, "ratio": ratio, "audio": bool(body.get("audio")), "seed": seed,
                "resolution": resolution, "image": body.get("image"), "last_frame_in": body.get("last_frame"),
                "reference_images": body.get("reference_images") or [], "draft": bool(body.get("draft")),
                "return_last_frame": bool(body.get("return_last_frame"))}
    w, h = video_dims(spec["resolution"], spec["ratio"])
    cost = round(rates.get(spec["resolution"], 0) / 1e6 * TOKENS_PER_SECOND[spec["resolution"]] * spec["seconds"], 6)
    charge(key, cost)
    task = dict(spec, id="vid_" + uuid.uuid4().hex[:16], key=key, model=model, status="queued", created=time.time(), polls=0,
                width=w, height=h, cost=cost, rendered=False, error=None)
    TASKS[task["id"]] = task

    def work():
        try:
            if re.search(r"\bfail\b", task["prompt"], re.I):
                time.sleep(1)
                raise RuntimeError("The model could not render this prompt (it asked to fail).")
            render_video(task)
        except Exception as ex:  # the task fails and its reservation comes back
            task["error"] = {"code": "generation_failed", "message": str(ex)}
            refund(key, cost)
        task["rendered"] = True
    threading.Thread(target=work, daemon=True).start()
    return task


def video_task(key, vid, host, poll=False):
    task = TASKS.get(vid)
    if not task or task["key"] != key:
        raise ApiError(404, f"No video task '{vid}'.")
    if poll:
        task["polls"] += 1
    age = time.time() - task["created"]
    if task["status"] in ("queued", "processing"):
        if task["rendered"] and (task["polls"] >= 3 or age >= 3):
            task["status"] = "failed" if task["error"] else "completed"
        elif task["polls"] >= 1 or age >= 1:
            task["status"] = "processing"
    out = {"id": task["id"], "object": "video", "model": task["model"], "status": task["status"], "created_at": int(task["created"]),
           "prompt": task["prompt"], "resolution": task["resolution"], "ratio": task["ratio"], "seconds": task["seconds"],
           "size": f"{task['width']}x{task['height']}", "seed": task["seed"]}
    if task["draft"]:
        out["draft"] = True
    if task.get("draft_of"):
        out["draft_id"] = task["draft_of"]
    if task["status"] == "completed":
        out["url"] = f"http://{host}/files/{task['id']}.mp4"
        out["usage"] = {"cost_usd": task["cost"], "completion_tokens": TOKENS_PER_SECOND[task["resolution"]] * task["seconds"]}
        if task["return_last_frame"]:
            out["last_frame"] = f"http://{host}/files/{task['id']}-last_frame.png"
    elif task["status"] == "failed":
        out["error"] = task["error"]
    return out


def finished_file(key, vid, suffix):
    task = TASKS.get(vid)
    if not task or task["key"] != key:
        raise ApiError(404, f"No video task '{vid}'.")
    if task["status"] != "completed":
        raise ApiError(409 if task["status"] != "failed" else 400, f"Video '{vid}' is {task['status']}.", "not_ready")
    return os.path.join(WORK, vid + suffix)


# ------------------------------------------------------------------ the chat model

STOP = set("""a an the and or but if then so to of in on at by for with from into onto over under about as is are was were be been
being am i you he she it we they me him her us them my your his its our their this that these those there here what which who
whom whose when where why how not no yes do does did done have has had will would can could should may might must just also
very really too more most some any all each every than like get got go going gonna wanna know think mean thing things okay ok
well um uh yeah right now let lets let's i'm it's that's don't you're we're they're out up down off again one two add make
makes need needs first finally then welcome today thanks thank watching watch video channel""".split())


def words_of(text):
    return [w for w in re.findall(r"[A-Za-z][A-Za-z'-]+", text) if w.lower() not in STOP and len(w) > 2]


def key_words(text, n):
    seen = []
    for w in words_of(text):
        if w.lower() not in [s.lower() for s in seen]:
            seen.append(w)
    return seen[:n]


def transcript_lines(text):
    return [(float(a), float(b), t.strip()) for a, b, t in re.findall(r"^\[(\d+(?:\.\d+)?)-(\d+(?:\.\d+)?)\] ?(.*)$", text, re.M)]


def sentences(text):
    return [s.strip() for s in re.split(r"(?<=[.!?])\s+|\n+", text) if s.strip()]


def titled(words):
    return " ".join(w[:1].upper() + w[1:] for w in words)


def chapters(user):
    duration = float((re.search(r"Video length: (\d+(?:\.\d+)?)s", user) or [0, 0])[1])
    lines = transcript_lines(user)
    groups = []
    for start, end, text in lines:  # a new chapter at the first line 20 s or more after the last one began
        if not groups or start - groups[-1][0] >= max(20.0, (lines[-1][1] if lines else duration) / 8):
            groups.append([start, ""])
        groups[-1][1] += " " + text
    if not groups:
        step = max(20.0, duration / 4)
        groups = [[i * step, f"Part {i + 1}"] for i in range(max(1, int(duration // step)))]
    out = [{"time": round(0 if i == 0 else s, 2), "title": titled(key_words(t, 4)) or f"Part {i + 1}"} for i, (s, t) in enumerate(groups)]
    return {"chapters": out}


def find_clips(user):
    m = re.search(r"Find up to (\d+) clips between (\d+(?:\.\d+)?) and (\d+(?:\.\d+)?) seconds", user)
    count, lo, hi = (int(m.group(1)), float(m.group(2)), float(m.group(3))) if m else (3, 15.0, 60.0)
    lines, clips, i = transcript_lines(user), [], 0
    while i < len(lines) and len(clips) < count:
        j = i  # grow the clip line by line until it is long enough, never past the longest allowed
        while j + 1 < len(lines) and lines[j][1] - lines[i][0] < lo and lines[j + 1][1] - lines[i][0] <= hi:
            j += 1
        start, end = lines[i][0], min(lines[j][1], lines[i][0] + hi)
        text = " ".join(l[2] for l in lines[i:j + 1])
        if end - start >= min(lo, 3):
            clips.append({"start": start, "end": end, "title": titled(key_words(text, 5)) or "Highlight",
                          "reason": f"Self-contained {end - start:.0f}s stretch starting \"{' '.join(text.split()[:8])}...\""})
        i = j + 1
    return {"clips": clips}


DICTIONARY = {
    "es": dict(hello="hola", world="mundo", good="bueno", morning="mañana", thank="gracias", thanks="gracias", you="tú", the="el", a="un",
               and_="y", is_="es", this="esto", video="vídeo", welcome="bienvenidos", to="a", my="mi", channel="canal", today="hoy",
               we="nosotros", i="yo", yes="sí", no="no", friend="amigo", time="tiempo", day="día", night="noche", water="agua",
               house="casa", food="comida", love="amor", new="nuevo", big="grande", small="pequeño", look="mira", here="aquí"),
    "fr": dict(hello="bonjour", world="monde", good="bon", morning="matin", thank="merci", thanks="merci", you="vous", the="le", a="un",
               and_="et", is_="est", this="ceci", video="vidéo", welcome="bienvenue", to="à", my="mon", channel="chaîne", today="aujourd'hui",
               we="nous", i="je", yes="oui", no="non", friend="ami", time="temps", day="jour", night="nuit", water="eau",
               house="maison", food="nourriture", love="amour", new="nouveau", big="grand", small="petit", look="regarde", here="ici"),
    "de": dict(hello="hallo", world="Welt", good="gut", morning="Morgen", thank="danke", thanks="danke", you="du", the="die", a="ein",
               and_="und", is_="ist", this="dies", video="Video", welcome="willkommen", to="zu", my="mein", channel="Kanal", today="heute",
               we="wir", i="ich", yes="ja", no="nein", friend="Freund", time="Zeit", day="Tag", night="Nacht", water="Wasser",
               house="Haus", food="Essen", love="Liebe", new="neu", big="groß", small="klein", look="schau", here="hier"),
}
LANGUAGES = {"spanish": "es", "español": "es", "french": "fr", "français": "fr", "german": "de", "deutsch": "de", "italian": "it",
             "portuguese": "pt", "vietnamese": "vi", "japanese": "ja", "chinese": "zh", "korean": "ko", "russian": "ru"}


def translate(system, user):
    language = (re.search(r"subtitles into (.+?)\. Keep", system) or [None, "English"])[1].strip()
    code = LANGUAGES.get(language.lower(), language.lower()[:2])
    words = {k.rstrip("_"): v for k, v in DICTIONARY.get(code, {}).items()}

    def swap(m):
        word = m.group(0)
        t = words.get(word.lower(), word)
        return t[:1].upper() + t[1:] if word[0].isupper() else t

    def one(line):  # word by word where there is a dictionary, else the language tag before the line
        return re.sub(r"[A-Za-z]+", swap, line) if words else f"[{code}] {line}"
    try:
        lines = json.loads(user).get("lines", [])
    except ValueError:
        lines = user.splitlines()
    return {"lines": [one(str(l)) for l in lines]}


def broll(user):
    count = int((re.search(r"up to (\d+) B-roll", user) or [0, 3])[1])
    lines = [l for l in transcript_lines(user) if len(words_of(l[2])) >= 2]
    step = max(1, len(lines) // max(1, count))
    out = []
    for start, end, text in lines[::step][:count]:
        subject = " ".join(key_words(text, 4)).lower()
        out.append({"start": start, "duration": max(4, min(8, round(end - start))),
                    "prompt": f"Cinematic close-up of {subject}, slow dolly-in, soft natural light, shallow depth of field",
                    "why": f"Illustrates \"{' '.join(text.split()[:10])}\""})
    return {"broll": out}


def scenes(user):
    most = int((re.search(r"at most (\d+) scenes", user) or [0, 6])[1])
    script = user.split("Script:\n", 1)[-1]
    parts = sentences(script)
    per = max(1, math.ceil(len(parts) / max(1, most)))
    groups = [" ".join(parts[i:i + per]) for i in range(0, len(parts), per)][:most]
    return {"scenes": [{"narration": g, "visual": f"{' '.join(key_words(g, 5)).lower()}: a wide establishing shot, gentle camera push-in, warm soft light, consistent clean documentary style",
                        "seconds": max(4, min(10, round(len(g.split()) / 2.5)))} for g in groups]}


def titles(user):
    counts = {}
    for w in words_of(" ".join(l[2] for l in transcript_lines(user)) or user.split("Transcript:", 1)[-1]):
        counts[w.lower()] = counts.get(w.lower(), 0) + 1
    top = [titled([w]) for w, _ in sorted(counts.items(), key=lambda kv: (-kv[1], kv[0]))[:3]] or ["This Video"]
    a, b, c = (top * 3)[:3]
    return {"titles": [f"Everything About {a}", f"{a} and {b}: What I Learned", f"Why {a} Matters More Than You Think",
                       f"The Honest Truth About {b}", f"{a}, {b} and {c} in One Video"]}


# --- editing requests: one parser, rendered as AiActionApplier actions or as agent tool calls

NUM = r"(\d+(?::\d+)?(?:\.\d+)?)"
VERBS = r"(?:split|cut|add|insert|put|place|delete|remove|mute|set|make|change|fade|apply|duplicate|copy|move|trim|export|render|generate|create|speed|slow|transcribe|find|detect|show|list)"
ORDINALS = {"first": 0, "1st": 0, "second": 1, "2nd": 1, "third": 2, "3rd": 2, "fourth": 3, "4th": 3, "fifth": 4, "5th": 4, "last": -1}
FILTERS = ["Vivid", "Warm", "Cool", "Cinematic", "Faded", "Vintage", "Sepia", "Mono", "Noir"]
TRANSITIONS = ["Dissolve", "SlideLeft", "SlideRight", "SlideUp", "SlideDown", "PushLeft", "PushRight", "PushUp", "PushDown",
               "WipeLeft", "WipeRight", "WipeUp", "WipeDown", "ZoomIn", "ZoomOut", "DipToBlack", "DipToWhite"]


def secs(s):
    if ":" in s:
        m, r = s.split(":", 1)
        return int(m) * 60 + float(r)
    return float(s)


def quoted(text):
    m = re.search(r"\"([^\"]+)\"|“([^”]+)”|'([^']+)'", text)
    return next(g for g in m.groups() if g) if m else None


def clip_ref(part):
    low = part.lower()
    if re.search(r"\ball (?:the )?clips\b|\bevery clip\b", low):
        return "all"
    m = re.search(r"\bclip\s+(?:id\s+)?([0-9a-f]{8}(?:-[0-9a-f-]+)?)\b", low)
    if m:
        return m.group(1)
    m = re.search(r"\b(" + "|".join(ORDINALS) + r")\s+clip\b", low) or re.search(r"\bclip\s+(\d+)\b", low)
    if m:
        return ORDINALS.get(m.group(1), int(m.group(1)) - 1 if m.group(1).isdigit() else 0)
    return None


def parse_request(request):
    """The edits a request asks for, as plain intents ({"op": ...})."""
    parts = re.split(r"\s*(?:;|\.\s+|,?\s+and\s+then\s+|,?\s+then\s+|,?\s+and\s+(?=" + VERBS + r"\b))\s*", request.strip(), flags=re.I)
    out = []
    for part in filter(None, parts):
        low = part.lower()
        at = re.search(r"\bat\s+" + NUM + r"\s*(?:s\b|sec|second)?", low)
        at = secs(at.group(1)) if at else None
        span = re.search(r"(?:from|between)\s+" + NUM + r"\s*s?\w*\s+(?:to|and|-)\s+" + NUM, low)
        dur = re.search(r"\bfor\s+" + NUM + r"\s*(?:s\b|sec|second)", low)
        dur = secs(dur.group(1)) if dur else None
        clip = clip_ref(part)
        if re.search(r"\b(generate|create|make)\b.*\b(video|clip|shot|footage)\b", low) and re.search(r"\b(of|showing|with|about)\b", low):
            prompt = re.split(r"\b(?:of|showing|about)\b", part, 1, flags=re.I)[-1]
            prompt = re.sub(r"\s+(?:at|for)\s+\d+(?::\d+)?(?:\.\d+)?\s*(?:s|sec\w*)?\b.*$", "", prompt)
            prompt = re.sub(r",?\s+with\s+(?:sound|audio)\b", "", prompt, flags=re.I).strip(" .")
            n = re.search(r"(\d+)[\s-]*(?:s|sec|second)s?\s*(?:long\s+)?(?:video|clip|shot)|\bfor\s+(\d+)\s*(?:s\b|sec|second)", low)
            out.append({"op": "generate_video", "prompt": prompt, "seconds": int(n.group(1) or n.group(2)) if n else 5, "start": at,
                        "audio": bool(re.search(r"\b(sound|audio)\b", low))})
        elif re.search(r"\b(generate|create|make)\b.*\b(image|picture|photo|illustration)\b", low):
            prompt = re.split(r"\b(?:of|showing|about)\b", part, 1, flags=re.I)[-1]
            prompt = re.sub(r"\s+(?:at|for)\s+\d+(?::\d+)?(?:\.\d+)?\s*(?:s|sec\w*)?\b.*$", "", prompt).strip(" .")
            out.append({"op": "generate_image", "prompt": prompt, "start": at, "duration": dur})
        elif re.search(r"\b(export|render)\b", low):
            side = re.search(r"\b(2160|1080|720|480)p?\b", low)
            name = re.search(r"\b(?:as|to|named|called)\s+\"?([\w.-]+\.mp4)\"?", part)
            out.append({"op": "export", "short_side": int(side.group(1)) if side else None, "file_name": name.group(1) if name else None})
        elif re.search(r"\bmarker\b|\bchapter\b", low):
            label = quoted(part) or (re.search(r"(?:called|named|labell?ed|saying)\s+(.+?)(?:\s+at\s+\d|$)", part, re.I) or [None, None])[1]
            out.append({"op": "marker", "time": at, "label": (label or "Marker").strip(" .")})
        elif re.search(r"\b(title|text|caption|heading|subtitle)\b", low) and re.search(r"\b(add|insert|put|place|write|show)\b", low) \
                and not re.search(r"\bcaptions\b", low):
            text = quoted(part) or re.sub(r"^.*?\b(?:title|text|caption|heading|subtitle)\b\s*(?:that\s+says|saying|reading|with)?\s*", "", part, flags=re.I)
            text = re.sub(r"\s+(?:at|for|from)\s+\d.*$", "", text).strip(" .:")
            pos = re.search(r"\b(top|center|centre|bottom)\b", low)
            out.append({"op": "text", "text": text or "Title", "start": at, "duration": dur,
                        "position": {"centre": "center"}.get(pos.group(1), pos.group(1)) if pos else None})
        elif re.search(r"\bcaptions\b", low):
            out.append({"op": "captions"})
        elif span and re.search(r"\b(remove|cut|delete)\b", low):
            out.append({"op": "remove_range", "start": secs(span.group(1)), "end": secs(span.group(2))})
        elif re.search(r"\b(remove|cut|delete)\b.*\bfirst\s+" + NUM + r"\s*(?:s\b|sec|second)", low):
            out.append({"op": "remove_range", "start": 0.0, "end": secs(re.search(r"\bfirst\s+" + NUM, low).group(1))})
        elif re.search(r"\b(split|cut)\b", low):
            out.append({"op": "split", "time": at, "clip": clip})
        elif re.search(r"\b(delete|remove)\b", low) and re.search(r"\bsilen", low):
            out.append({"op": "silences"})
        elif re.search(r"\b(delete|remove)\b", low):
            out.append({"op": "delete", "clip": clip, "ripple": bool(re.search(r"ripple|close the gap|no gap", low))})
        elif re.search(r"\bunmute\b", low):
            out.append({"op": "volume", "clip": clip, "volume": 1.0, "unmute": True})
        elif re.search(r"\bmute\b", low):
            out.append({"op": "mute", "clip": clip})
        elif re.search(r"\bvolume\b|\blouder\b|\bquieter\b", low):
            pct = re.search(r"(\d+(?:\.\d+)?)\s*%", low)
            num = re.search(r"\bto\s+(\d+(?:\.\d+)?)\b", low)
            vol = float(pct.group(1)) / 100 if pct else float(num.group(1)) if num else 1.5 if "louder" in low else 0.5
            out.append({"op": "volume", "clip": clip, "volume": vol if vol <= 2 else vol / 100})
        elif re.search(r"\bspeed\b|\bslow\b|\bfaster\b", low):
            x = re.search(r"(\d+(?:\.\d+)?)\s*x\b|\bto\s+(\d+(?:\.\d+)?)", low)
            speed = float(next(g for g in x.groups() if g)) if x else (0.5 if "slow" in low else 2.0)
            out.append({"op": "speed", "clip": clip, "speed": max(0.25, min(4, speed))})
        elif re.search(r"\bfade\b", low):
            n = re.search(NUM + r"\s*(?:s\b|sec|second)", low)
            d = secs(n.group(1)) if n else 1.0
            fade_in, fade_out = bool(re.search(r"\bin\b", low)), bool(re.search(r"\bout\b", low))
            out.append({"op": "fade", "clip": clip, "fade_in": d if fade_in or not fade_out else None,
                        "fade_out": d if fade_out or not fade_in else None})
        elif any(f.lower() in low for f in FILTERS) and re.search(r"\b(filter|look|apply|make)\b", low):
            out.append({"op": "filter", "clip": clip, "filter": next(f for f in FILTERS if f.lower() in low)})
        elif re.search(r"\btransition\b|\bdissolve\b|\bwipe\b", low):
            name = next((t for t in TRANSITIONS if t.lower() in low.replace(" ", "")), "Dissolve")
            out.append({"op": "transition", "clip": clip, "transition": name, "duration": dur or 0.5})
        elif re.search(r"\b(duplicate|copy)\b", low):
            out.append({"op": "duplicate", "clip": clip})
        elif re.search(r"\bmove\b", low) and at is not None or re.search(r"\bmove\b.*\bto\s+" + NUM, low):
            to = at if at is not None else secs(re.search(r"\bto\s+" + NUM, low).group(1))
            out.append({"op": "move", "clip": clip, "to": to})
        elif re.search(r"\btrim\b", low):
            start = re.search(r"\bstart(?:s)?\s+(?:at\s+)?" + NUM, low)
            end = re.search(r"\bend(?:s)?\s+(?:at\s+)?" + NUM, low)
            out.append({"op": "trim", "clip": clip, "start": secs(start.group(1)) if start else None,
                        "end": secs(end.group(1)) if end else (at if not start else None)})
        elif re.search(r"\bsilen", low):
            out.append({"op": "silences"})
        elif re.search(r"\bscenes?\b", low) and re.search(r"\b(find|detect|where)\b", low):
            out.append({"op": "scenes", "clip": clip})
        elif re.search(r"\btranscri", low) and re.search(r"\b(transcribe|make|create)\b", low):
            out.append({"op": "transcribe", "clip": clip})
        elif re.search(r"\b(transcript|said|says|say)\b", low):
            out.append({"op": "transcript"})
        elif re.search(r"\b(9:16|16:9|1:1|4:5|4:3)\b", low) and re.search(r"\b(canvas|aspect|vertical|square|format)\b", low):
            out.append({"op": "canvas", "aspect": re.search(r"\b(9:16|16:9|1:1|4:5|4:3)\b", low).group(1), "mode": "fit" if "fit" in low else "fill"})
    return out


def timeline_clips(state):
    """(id, start, end, name) of every clip, earliest first; state is get_timeline's result or the copilot's state."""
    clips = [(c.get("id"), c.get("start", 0), c.get("end", 0), c.get("media") or c.get("name") or c.get("text") or "")
             for t in (state or {}).get("tracks", []) for c in t.get("clips", [])]
    return sorted(clips, key=lambda c: c[1])


def pick(state, ref, prefer_selection=True):
    """Clip ids a reference means: all, an ordinal, an id prefix; else the selection, else the first clip."""
    clips = timeline_clips(state)
    if ref == "all":
        return [c[0] for c in clips]
    if isinstance(ref, int):
        return [clips[ref][0]] if -len(clips) <= ref < len(clips) else []
    if isinstance(ref, str):
        return [c[0] for c in clips if c[0].replace("-", "").startswith(ref.replace("-", ""))][:1] or [ref]
    if prefer_selection and (state or {}).get("selected"):
        return list(state["selected"])
    return [clips[0][0]] if clips else []


def as_actions(intents, state):
    """Intents as AiActionApplier actions (target: a full clip id from the timeline state)."""
    playhead = (state or {}).get("playhead", 0)
    actions = []
    for it in intents:
        op, ref = it["op"], it.get("clip")
        # No clip named: no target, so the editor uses the selection or the clips under the playhead.
        targets = pick(state, ref, prefer_selection=False) if ref is not None else [None]
        simple = {"mute": ("mute", {}), "duplicate": ("duplicate", {}), "delete": ("ripple_delete" if it.get("ripple") else "delete", {}),
                  "volume": ("adjust_volume", {"volume": it.get("volume")}), "speed": ("set_speed", {"speed": it.get("speed")}),
                  "fade": ("fade", {k: it[k] for k in ("fade_in", "fade_out") if it.get(k) is not None}),
                  "filter": ("apply_filter", {"filter": it.get("filter")}),
                  "transition": ("add_transition", {"transition": it.get("transition"), "duration": it.get("duration")}),
                  "move": ("move_clip", {"to_time": it.get("to")}),
                  "trim": ("trim", {k: it[k] for k in ("start", "end") if it.get(k) is not None})}
        if op == "split":
            actions += [dict({"type": "split", "params": {"time": it["time"] if it["time"] is not None else playhead}}, **({"target": t} if t else {})) for t in targets]
        elif op == "text":
            params = {"text": it["text"], "start": it["start"] if it["start"] is not None else playhead, "duration": it["duration"] or 3}
            if it.get("position"):
                params["position"] = it["position"]
            actions.append({"type": "add_text", "params": params})
        elif op == "marker":
            actions.append({"type": "add_marker", "params": {"time": it["time"] if it["time"] is not None else playhead, "label": it["label"]}})
        elif op == "remove_range":
            actions.append({"type": "remove_range", "params": {"start": it["start"], "end": it["end"]}})
        elif op in simple:
            kind, params = simple[op]
            actions += [dict({"type": kind, "params": params}, **({"target": t} if t else {})) for t in targets]
    return actions


def describe_action(a):
    p = a.get("params", {})
    what = {"split": lambda: f"split at {p['time']:g}s", "add_text": lambda: f"add the text \"{p['text']}\" at {p['start']:g}s",
            "add_marker": lambda: f"add a marker \"{p['label']}\" at {p['time']:g}s",
            "remove_range": lambda: f"cut out {p['start']:g}s-{p['end']:g}s"}.get(a["type"], lambda: a["type"].replace("_", " ") +
                                                                                      (" " + ", ".join(f"{k} {v}" for k, v in p.items()) if p else ""))()
    return what + (f" (clip {a['target'][:8]})" if a.get("target") else "")


def state_after(text, marker):
    """The JSON object that follows marker in text (the timeline state AiStudio embeds)."""
    i = text.find(marker)
    if i < 0:
        return {}
    try:
        return json.JSONDecoder().raw_decode(text[i + len(marker):].lstrip())[0]
    except ValueError:
        return {}


def overview(state):
    clips = timeline_clips(state)
    return f"The timeline is {state.get('duration', 0):g}s long with {len(clips)} clip(s) on {len(state.get('tracks', []))} track(s)" \
           + (f" and {len(state['markers'])} marker(s)" if state.get("markers") else "") + "."


def plan_edit(user):
    state = state_after(user, "Timeline state:")
    request = user.split("\nRequest: ", 1)[-1].strip()
    actions = as_actions(parse_request(request), state)
    return {"actions": actions, "confidence": 0.9 if actions else 0.2,
            "explanation": ("I will " + "; ".join(map(describe_action, actions)) + ".") if actions
            else f"I couldn't turn \"{request}\" into timeline actions. " + overview(state)}


def copilot(system, messages):
    state = state_after(system, "Timeline state:")
    request = next((m.get("content") or "" for m in reversed(messages) if m.get("role") == "user"), "")
    actions = as_actions(parse_request(request), state)
    if actions:
        reply = "Here is the plan: " + "; ".join(map(describe_action, actions)) + ". Review it and press Apply."
    else:
        clips = timeline_clips(state)
        long = [c for c in clips if c[2] - c[1] > 8]
        reply = overview(state) + (f" {len(long)} clip(s) run longer than 8s; trimming them tightens the pacing." if long else
                                   " The clips are short, so the pacing is already brisk.") + \
            f" About \"{request.strip()[:80]}\": ask me to split, trim, fade, title or mark something and I'll plan it."
    return {"reply": reply, "actions": actions}


def tool_args(intent, schema_of, timeline):
    """(tool name, arguments) for one intent, checked against the offered tool's schema; None if not offered."""
    op, playhead = intent["op"], (timeline or {}).get("playhead", 0)
    ref = intent.get("clip")
    ids = pick(timeline, ref) if timeline else []
    one = ids[0] if ids else None
    calls = {
        "split": ("split_clip", {"time": intent.get("time") if intent.get("time") is not None else playhead, "clip_id": one if ref is not None else None}),
        "text": ("add_text", {"text": intent.get("text"), "start": intent.get("start") if intent.get("start") is not None else playhead,
                              "duration": intent.get("duration") or 3, "position": intent.get("position")}),
        "marker": ("add_marker", {"time": intent.get("time") if intent.get("time") is not None else playhead, "label": intent.get("label")}),
        "delete": ("delete_clips", {"clip_ids": ids, "ripple": intent.get("ripple")}),
        "remove_range": ("remove_ranges", {"ranges": [[intent.get("start"), intent.get("end")]]}),
        "mute": ("set_clip_properties", {"clip_ids": ids, "properties": {"muted": True}}),
        "volume": ("set_clip_properties", {"clip_ids": ids, "properties": dict({"volume": intent.get("volume")}, **({"muted": False} if intent.get("unmute") else {}))}),
        "speed": ("set_clip_properties", {"clip_ids": ids, "properties": {"speed": intent.get("speed")}}),
        "fade": ("set_clip_properties", {"clip_ids": ids, "properties": {k: intent[k] for k in ("fade_in", "fade_out") if intent.get(k) is not None}}),
        "filter": ("set_clip_properties", {"clip_ids": ids, "properties": {"filter": intent.get("filter")}}),
        "transition": ("set_clip_properties", {"clip_ids": ids, "properties": {"transition": intent.get("transition"), "transition_duration": intent.get("duration")}}),
        "duplicate": ("duplicate_clip", {"clip_id": one}),
        "move": ("move_clip", {"clip_id": one, "start": intent.get("to")}),
        "trim": ("trim_clip", {"clip_id": one, "start": intent.get("start"), "end": intent.get("end")}),
        "export": ("export_video", {"file_name": intent.get("file_name"), "short_side": intent.get("short_side")}),
        "generate_video": ("generate_video", {"prompt": intent.get("prompt"), "seconds": intent.get("seconds"),
                                              "start": intent.get("start") if intent.get("start") is not None else playhead,
                                              "with_sound": intent.get("audio")}),
        "generate_image": ("generate_image", {"prompt": intent.get("prompt"), "start": intent.get("start") if intent.get("start") is not None else playhead,
                                              "duration": intent.get("duration")}),
        "captions": ("add_captions", {}),
        "silences": ("find_silences", {}),
        "scenes": ("detect_scenes", {"clip_id": one}),
        "transcribe": ("transcribe_clip", {"clip_id": one}),
        "transcript": ("get_transcript", {"level": "lines"}),
        "canvas": ("set_canvas", {"aspect": intent.get("aspect"), "mode": intent.get("mode")}),
    }
    name, args = calls[op]
    schema = schema_of.get(name)
    if schema is None:
        return name, None
    props = schema.get("properties", {})
    kinds = {"number": (int, float), "integer": int, "string": str, "boolean": bool, "array": list, "object": dict}
    clean = {}
    for k, v in args.items():
        want = props.get(k, {}).get("type")
        if v is None or k not in props or v == [] or v == {}:
            continue
        if want == "integer" and isinstance(v, float):
            v = int(round(v))
        if want in kinds and not isinstance(v, kinds[want]):
            continue
        if "enum" in props[k] and v not in props[k]["enum"]:
            continue
        clean[k] = v
    if any(r not in clean for r in schema.get("required", [])):
        return name, None
    return name, clean


def agent_turn(messages, tools):
    """One model turn for VideoAgent: tool calls while there is work, then a text report."""
    schema_of = {t["function"]["name"]: t["function"].get("parameters", {}) for t in tools if t.get("type") == "function"}
    last_user = max(i for i, m in enumerate(messages) if m.get("role") == "user") if any(m.get("role") == "user" for m in messages) else -1
    request = messages[last_user].get("content") or "" if last_user >= 0 else ""
    since = messages[last_user + 1:]
    called = {tc["id"]: tc["function"]["name"] for m in since if m.get("role") == "assistant" for tc in m.get("tool_calls") or []}
    results = [(called.get(m.get("tool_call_id"), "?"), m.get("content") or "") for m in since if m.get("role") == "tool"]
    timeline = None
    for name, content in results:
        if name == "get_timeline":
            try:
                timeline = json.loads(content)
            except ValueError:
                pass
    intents = parse_request(request)
    if not called and "get_timeline" in schema_of:
        return "First I'll look at the timeline.", [("get_timeline", {})]
    if set(called.values()) <= {"get_timeline"}:
        calls, missing = [], []
        for it in intents:
            name, args = tool_args(it, schema_of, timeline)
            (calls.append((name, args)) if args is not None else missing.append(name))
        if calls:
            return (f"Not available: {', '.join(missing)}." if missing else None), calls
        text = (overview(timeline) + "".join(f"\n- clip {c[0]}: {c[1]:g}-{c[2]:g}s {c[3]}" for c in timeline_clips(timeline))) \
            if timeline else "I looked at the request."
        if missing:
            return f"{text} I can't do that here: {', '.join(sorted(set(missing)))} is not available or needs details I don't have.", []
        return f"{text}\nI didn't find an edit to make in \"{request.strip()[:100]}\". Ask me to split, trim, delete, mute, fade, " \
               f"add a title or marker, export, or generate a video.", []
    lines = []
    for name, content in results:
        try:
            res = json.loads(content)
        except ValueError:
            res = {"ok": True, "summary": content[:200]}
        if name == "get_timeline" and len(results) > 1:
            continue
        if res.get("ok") is False:
            lines.append(f"- {name} failed: {res.get('error', 'unknown error')}")
        else:
            lines.append(f"- {name}: {res.get('summary', 'done')}")
    return "Done. " + ("Here is what happened:\n" + "\n".join(lines) if lines else "Nothing was changed."), []


def plain_reply(messages):
    request = next((m.get("content") or "" for m in reversed(messages) if m.get("role") == "user"), "")
    intents = parse_request(request)
    if intents:
        return "You asked for: " + ", ".join(i["op"].replace("_", " ") for i in intents) + "."
    words = key_words(request, 6)
    return f"(stand-in model) Your message has {len(request.split())} words" + (f"; it is about {', '.join(words)}." if words else ".")


def chat(key, body):
    model = body.get("model")
    if model not in CHAT_MODELS:
        raise ApiError(400, f"Unknown chat model '{model}'.")
    messages = body.get("messages")
    if not isinstance(messages, list) or not messages:
        raise ApiError(400, "messages is required.")
    system = "\n".join(m.get("content") or "" for m in messages if m.get("role") == "system")
    user = next((m.get("content") or "" for m in reversed(messages) if m.get("role") == "user"), "")
    calls = []
    if body.get("tools"):
        content, calls = agent_turn(messages, body["tools"])
    else:
        helpers = [("YouTube chapters", lambda: chapters(user)), ("engaging moments", lambda: find_clips(user)),
                   ("translate video subtitles", lambda: translate(system, user)), ("B-roll cutaways", lambda: broll(user)),
                   ("video script into shots", lambda: scenes(user)), ("YouTube titles", lambda: titles(user)),
                   ('{"reply"', lambda: copilot(system, messages)), ('{"actions"', lambda: plan_edit(user))]
        answer = next((make() for mark, make in helpers if mark in system), None)
        if answer is None and body.get("response_format", {}).get("type") == "json_object":
            answer = {"answer": plain_reply(messages)}
        content = json.dumps(answer, ensure_ascii=False) if answer is not None else plain_reply(messages)
    prompt_tokens = max(1, len(json.dumps(messages)) // 4 + len(json.dumps(body.get("tools") or [])) // 4)
    completion_tokens = max(1, len(content or "") // 4 + len(json.dumps([c for c in calls])) // 4)
    rate_in, rate_out = CHAT_MODELS[model]
    cost = round(prompt_tokens * rate_in / 1e6 + completion_tokens * rate_out / 1e6, 8)
    charge(key, cost)
    message = {"role": "assistant", "content": content}
    if calls:
        message["tool_calls"] = [{"id": "call_" + uuid.uuid4().hex[:12], "type": "function",
                                  "function": {"name": n, "arguments": json.dumps(a)}} for n, a in calls]
    return {"id": "chatcmpl-" + uuid.uuid4().hex[:16], "object": "chat.completion", "created": int(time.time()), "model": model,
            "choices": [{"index": 0, "message": message, "finish_reason": "tool_calls" if calls else "stop"}],
            "usage": {"prompt_tokens": prompt_tokens, "completion_tokens": completion_tokens,
                      "total_tokens": prompt_tokens + completion_tokens, "cost_usd": cost}}


# ------------------------------------------------------------------ MCP

MCP_TOOLS = [
    ("get_balance", "Balance of this key's account and its daily cap.", {}),
    ("list_models", "Models this key can use, with kind and pricing.", {}),
    ("create_image", "Generate 1-4 images; returns their URLs.",
     {"model": {"type": "string"}, "prompt": {"type": "string"}, "size": {"type": "string"}, "aspect_ratio": {"type": "string"},
      "output_format": {"type": "string"}, "n": {"type": "integer"}, "image": {"type": "array", "items": {"type": "string"}}}),
    ("create_video", "Start a video generation task.", {"model": {"type": "string"}, "prompt": {"type": "string"},
                                                        "resolution": {"type": "string"}, "seconds": {}, "ratio": {"type": "string"}}),
    ("get_video", "Status of a video task.", {"id": {"type": "string"}}),
]


def mcp_call(key, name, args, host):
    if name == "get_balance":
        return get_balance(key)
    account(key)
    if name == "list_models":
        return list_models()
    if name == "create_image":
        out = create_images(key, args, host, as_b64=False)
        return {"urls": out["urls"], "size": out["size"], "usage": out["usage"]}
    if name == "create_video":
        return video_task(key, create_video(key, args)["id"], host)
    if name == "get_video":
        return video_task(key, str(args.get("id")), host, poll=True)
    raise ApiError(404, f"Unknown tool '{name}'.")


# ------------------------------------------------------------------ HTTP

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("quatarel-stub: " + (fmt % args) + "\n")

    def body(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline().strip():  # trailers up to the blank line
                        pass
                    return data
                data += self.rfile.read(size)
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def send(self, status, payload, ctype="application/json"):
        data = payload if isinstance(payload, bytes) else json.dumps(payload, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("x-request-id", "req_" + uuid.uuid4().hex[:12])
        self.end_headers()
        self.wfile.write(data)

    def key(self):
        auth = self.headers.get("Authorization") or ""
        key = auth[7:].strip() if auth.lower().startswith("bearer ") else ""
        if not key:
            raise ApiError(401, "Missing API key: send Authorization: Bearer <key>.", "missing_api_key")
        return key

    def host(self):
        return self.headers.get("Host") or f"127.0.0.1:{self.server.server_address[1]}"

    def do_POST(self):
        raw = self.body()
        path = self.path.split("?")[0].rstrip("/")
        try:
            body = json.loads(raw or b"{}")
        except ValueError:
            return self.send(400, {"error": {"message": "The body is not JSON.", "code": "invalid_json"}})
        if path == "/mcp":
            return self.mcp(body)
        try:
            key = self.key()
            account(key)
            if path == "/v1/chat/completions":
                return self.send(200, chat(key, body))
            if path == "/v1/images/generations":
                out = create_images(key, body, self.host(), as_b64=body.get("response_format") == "b64_json")
                return self.send(200, {"created": out["created"], "data": out["data"], "usage": out["usage"]})
            if path == "/v1/videos":
                return self.send(200, video_task(key, create_video(key, body)["id"], self.host()))
            raise ApiError(404, f"No route POST {path}.")
        except ApiError as e:
            self.send(e.status, {"error": {"message": e.message, "code": e.code}})
        except Exception as e:
            self.send(500, {"error": {"message": f"Stand-in error: {e}", "code": "server_error"}})

    def mcp(self, rpc):
        rid, method, params = rpc.get("id"), rpc.get("method"), rpc.get("params") or {}
        if rid is None:  # a notification
            return self.send(202, b"", "text/plain")
        try:  # a missing key and the test-NNN keys answer at the HTTP level, as on REST
            key = self.key()
            account(key)
        except ApiError as e:
            return self.send(e.status, {"error": {"message": e.message, "code": e.code}})
        if method == "initialize":
            result = {"protocolVersion": params.get("protocolVersion", "2025-06-18"), "capabilities": {"tools": {}},
                      "serverInfo": {"name": "quatarel-stub", "version": "1.0"}}
        elif method == "tools/list":
            result = {"tools": [{"name": n, "description": d, "inputSchema": {"type": "object", "properties": p}} for n, d, p in MCP_TOOLS]}
        elif method == "tools/call":
            try:
                structured = mcp_call(key, params.get("name"), params.get("arguments") or {}, self.host())
                text = json.dumps(structured, ensure_ascii=False)
                result = {"structuredContent": structured, "content": [{"type": "text", "text": text}]}
            except ApiError as e:
                result = {"isError": True, "content": [{"type": "text", "text": f"Error {e.status}: {e.message}"}]}
            except Exception as e:
                result = {"isError": True, "content": [{"type": "text", "text": f"Error 500: Stand-in error: {e}"}]}
        else:
            return self.send(200, {"jsonrpc": "2.0", "id": rid, "error": {"code": -32601, "message": f"Unknown method '{method}'."}})
        self.send(200, {"jsonrpc": "2.0", "id": rid, "result": result})

    def do_GET(self):
        path = self.path.split("?")[0]
        try:
            m = re.fullmatch(r"/files/([\w.-]+)", path)
            if m and os.path.exists(os.path.join(WORK, m.group(1))):
                name = m.group(1)
                with open(os.path.join(WORK, name), "rb") as fh:
                    ctype = {"mp4": "video/mp4", "png": "image/png", "jpg": "image/jpeg"}.get(name.rsplit(".", 1)[-1], "application/octet-stream")
                    return self.send(200, fh.read(), ctype)
            m = re.fullmatch(r"/v1/videos/([\w-]+)(?:/(content|last_frame))?", path)
            if m:
                key = self.key()
                account(key)
                if not m.group(2):
                    return self.send(200, video_task(key, m.group(1), self.host(), poll=True))
                file = finished_file(key, m.group(1), ".mp4" if m.group(2) == "content" else "-last_frame.png")
                with open(file, "rb") as fh:
                    return self.send(200, fh.read(), "video/mp4" if m.group(2) == "content" else "image/png")
            raise ApiError(404, f"No route GET {path}.")
        except ApiError as e:
            self.send(e.status, {"error": {"message": e.message, "code": e.code}})


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8425
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.daemon_threads = True
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))  # so the files made go away on kill too
    print(f"QuataRel stand-in on http://127.0.0.1:{port}/v1 (MCP at /mcp), files in {WORK}", flush=True)
    try:
        server.serve_forever()
    except (KeyboardInterrupt, SystemExit):
        pass
    finally:
        shutil.rmtree(WORK, ignore_errors=True)


if __name__ == "__main__":
    main()
