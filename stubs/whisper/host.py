#!/usr/bin/env python3
"""Stand-in download host for local Whisper: whisper.cpp's GitHub release and the ggml models
on Hugging Face (ggerganov/whisper.cpp), both of which the app fetches from one base URL
when VIDEOCUT_WHISPER_URL points here.

  GET /whisper-bin-ubuntu-x64.tar.gz  (and -arm64) the release layout: a folder named like
                                      the archive holding whisper-cli, here the stand-in
                                      program beside this file
  GET /ggml-<name>.bin                a dummy model (its content is never read by the
                                      stand-in program, and it can't match a real SHA-256 pin,
                                      so the app's install ends at the pin check: correct)

Range requests (bytes=N-) are answered with 206, as the real hosts do, so resumed downloads
work. Usage: python3 host.py [port]   (default 8432)
"""
import http.server
import io
import os
import re
import sys
import tarfile

HERE = os.path.dirname(os.path.abspath(__file__))


def program_tarball(folder):
    buf = io.BytesIO()
    with tarfile.open(fileobj=buf, mode="w:gz") as tar:
        info = tar.gettarinfo(os.path.join(HERE, "whisper-cli"), arcname=folder + "/whisper-cli")
        info.mode = 0o755
        with open(os.path.join(HERE, "whisper-cli"), "rb") as fh:
            tar.addfile(info, fh)
    return buf.getvalue()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        name = self.path.split("?")[0].rsplit("/", 1)[-1]
        if re.fullmatch(r"whisper-bin-ubuntu-(x64|arm64)\.tar\.gz", name):
            body, ctype = program_tarball(name[:-len(".tar.gz")]), "application/gzip"
        elif re.fullmatch(r"ggml-[\w.-]+\.bin", name):
            body, ctype = (b"stand-in ggml model %s\n" % name.encode()) * 4096, "application/octet-stream"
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
    print("whisper stand-in host on http://127.0.0.1:%d/" % port, flush=True)
    http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
