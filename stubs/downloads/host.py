#!/usr/bin/env python3
"""Stand-in download host for the app's downloads of speech programs and their models, none of
which can be fetched here. One base URL serves all of them; the app fetches from it when these
variables point here (e.g. http://127.0.0.1:8432/):

VIDEOCUT_WHISPER_URL (local Whisper: whisper.cpp's GitHub release and the ggml models on
Hugging Face, ggerganov/whisper.cpp)
  GET /whisper-bin-ubuntu-x64.tar.gz  (and -arm64) the release layout: a folder named like
                                      the archive holding whisper-cli, here the stand-in
                                      program in ../whisper
  GET /ggml-<name>.bin                a dummy model (its content is never read by the
                                      stand-in program, and it can't match a real SHA-256 pin,
                                      so the app's install ends at the pin check: correct)

VIDEOCUT_PIPER_URL (Piper TTS: rhasspy/piper's GitHub release 2023.11.14-2 and the voices on
Hugging Face, rhasspy/piper-voices)
  GET /piper_linux_x86_64.tar.gz      (and _linux_aarch64, _macos_x64, _macos_aarch64) the
                                      release layout: a folder piper/ holding the program,
                                      here the stand-in in ../piper (it hands on to espeak-ng)
  GET /voices.json                    the voice catalogue in the real format, for a few
                                      languages espeak-ng speaks (VOICES below)
  GET /<lang>/<code>/<name>/<quality>/<key>.onnx       a dummy model of the size and MD5
  GET /<lang>/<code>/<name>/<quality>/<key>.onnx.json  that voices.json gives, its settings
  GET /<lang>/<code>/<name>/<quality>/MODEL_CARD       (espeak voice, language) and card

Range requests (bytes=N-) are answered with 206, as the real hosts do, so resumed downloads
work. Usage: python3 host.py [port]   (default 8432)
"""
import gzip
import hashlib
import http.server
import io
import json
import os
import re
import sys
import tarfile

HERE = os.path.dirname(os.path.abspath(__file__))
STUBS = os.path.dirname(HERE)

# (key, espeak-ng voice, family, region, native name, English name, country, sample rate)
VOICES = [
    ("en_US-lessac-medium", "en-us", "en", "US", "English", "English", "United States", 22050),
    ("es_ES-davefx-medium", "es", "es", "ES", "Español", "Spanish", "Spain", 22050),
    ("fr_FR-siwis-medium", "fr", "fr", "FR", "Français", "French", "France", 22050),
    ("de_DE-thorsten-medium", "de", "de", "DE", "Deutsch", "German", "Germany", 22050),
    ("vi_VN-vais1000-medium", "vi", "vi", "VN", "Tiếng Việt", "Vietnamese", "Vietnam", 22050),
]


def program_tarball(program, arcname):
    """A .tar.gz holding one executable; the same bytes on every request, so resumes line up."""
    buf = io.BytesIO()
    with gzip.GzipFile(fileobj=buf, mode="wb", mtime=0) as gz:
        with tarfile.open(fileobj=gz, mode="w") as tar:
            info = tar.gettarinfo(program, arcname=arcname)
            info.mode = 0o755
            with open(program, "rb") as fh:
                tar.addfile(info, fh)
    return buf.getvalue()


def voice_files():
    """voices.json and every voice file, keyed by the path relative to the base URL."""
    files, catalogue = {}, {}
    for key, espeak, family, region, native, english, country, rate in VOICES:
        code, name, quality = key.split("-")
        language = {"code": code, "family": family, "region": region, "name_native": native,
                    "name_english": english, "country_english": country}
        folder = "%s/%s/%s/%s/" % (family, code, name, quality)
        config = {
            "audio": {"sample_rate": rate, "quality": quality},
            "espeak": {"voice": espeak},
            "inference": {"noise_scale": 0.667, "length_scale": 1, "noise_w": 0.8},
            "phoneme_type": "espeak",
            "phoneme_map": {},
            "phoneme_id_map": {"_": [0], "^": [1], "$": [2], " ": [3], "!": [4], ",": [8],
                               ".": [10], "?": [13], "a": [14], "e": [18], "i": [21], "o": [27]},
            "num_symbols": 256,
            "num_speakers": 1,
            "speaker_id_map": {},
            "piper_version": "1.0.0",
            "language": language,
            "dataset": name,
        }
        files[folder + key + ".onnx"] = (b"stand-in piper voice model %s\n" % key.encode()) * 65536
        files[folder + key + ".onnx.json"] = json.dumps(config, indent=4, ensure_ascii=False).encode()
        files[folder + "MODEL_CARD"] = (
            "# Model card for %s (%s)\n\n* Language: %s (%s)\n* Stand-in: spoken by espeak-ng voice %s\n"
            % (name, quality, code, english, espeak)).encode()
        catalogue[key] = {
            "key": key,
            "name": name,
            "language": language,
            "quality": quality,
            "num_speakers": 1,
            "speaker_id_map": {},
            "files": {rel: {"size_bytes": len(files[rel]), "md5_digest": hashlib.md5(files[rel]).hexdigest()}
                      for rel in (folder + key + ".onnx", folder + key + ".onnx.json", folder + "MODEL_CARD")},
            "aliases": [],
        }
    files["voices.json"] = json.dumps(catalogue, indent=4, ensure_ascii=False).encode()
    return files


VOICE_FILES = voice_files()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0]
        name = path.rsplit("/", 1)[-1]
        voice = next((rel for rel in VOICE_FILES if path == "/" + rel or path.endswith("/" + rel)), None)
        if re.fullmatch(r"whisper-bin-ubuntu-(x64|arm64)\.tar\.gz", name):
            folder = name[:-len(".tar.gz")]
            body = program_tarball(os.path.join(STUBS, "whisper", "whisper-cli"), folder + "/whisper-cli")
            ctype = "application/gzip"
        elif re.fullmatch(r"ggml-[\w.-]+\.bin", name):
            body, ctype = (b"stand-in ggml model %s\n" % name.encode()) * 4096, "application/octet-stream"
        elif re.fullmatch(r"piper_(linux_x86_64|linux_aarch64|macos_x64|macos_aarch64)\.tar\.gz", name):
            body, ctype = program_tarball(os.path.join(STUBS, "piper", "piper"), "piper/piper"), "application/gzip"
        elif voice:
            body = VOICE_FILES[voice]
            ctype = "application/json" if voice.endswith("json") else "application/octet-stream"
        else:
            self.send_error(404, "no such file on the stand-in host")
            return
        start = 0
        m = re.fullmatch(r"bytes=(\d+)-", self.headers.get("Range", ""))
        if m:
            start = int(m.group(1))
            if start >= len(body):
                self.send_response(416)
                self.send_header("Content-Range", "bytes */%d" % len(body))
                self.send_header("Content-Length", "0")
                self.end_headers()
                return
            self.send_response(206)
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, len(body) - 1, len(body)))
        else:
            self.send_response(200)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body) - start))
        self.send_header("Accept-Ranges", "bytes")
        self.end_headers()
        self.wfile.write(body[start:])


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8432
    print("download stand-in host (Whisper, Piper) on http://127.0.0.1:%d/" % port, flush=True)
    http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
