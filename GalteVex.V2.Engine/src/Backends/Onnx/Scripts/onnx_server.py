"""Serves one ONNX Runtime GenAI model folder for OnnxOpenAiServerHost, on loopback:
GET /health, and POST /v1/completions {prompt, max_tokens, temperature, top_p, stream}
answered as OpenAI completions (server-sent events when stream is true)."""
import argparse
import json
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

import onnxruntime_genai as og

parser = argparse.ArgumentParser()
parser.add_argument("--model", required=True)
parser.add_argument("--port", type=int, required=True)
args = parser.parse_args()

model = og.Model(args.model)
tokenizer = og.Tokenizer(model)
lock = threading.Lock()


def generate(req):
    tokens = tokenizer.encode(req.get("prompt", ""))
    temperature = float(req.get("temperature", 0.7))
    params = og.GeneratorParams(model)
    params.set_search_options(max_length=len(tokens) + int(req.get("max_tokens", 512)),
                              temperature=temperature, top_p=float(req.get("top_p", 0.95)),
                              do_sample=temperature > 0)
    generator = og.Generator(model, params)
    generator.append_tokens(tokens)
    stream = tokenizer.create_stream()
    while not generator.is_done():
        generator.generate_next_token()
        yield stream.decode(generator.get_next_tokens()[0])


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body, content_type="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.end_headers()
        if body is not None:
            self.wfile.write(body)

    def do_GET(self):
        if self.path == "/health":
            self.reply(200, b'{"status":"ok"}')
        else:
            self.reply(404, b'{"error":"not found"}')

    def do_POST(self):
        if self.path != "/v1/completions":
            self.reply(404, b'{"error":"not found"}')
            return
        req = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        with lock:
            if req.get("stream"):
                self.reply(200, None, "text/event-stream")
                for piece in generate(req):
                    self.wfile.write(b"data: " + json.dumps({"choices": [{"text": piece}]}).encode() + b"\n\n")
                    self.wfile.flush()
                self.wfile.write(b"data: [DONE]\n\n")
            else:
                text = "".join(generate(req))
                self.reply(200, json.dumps({"choices": [{"text": text, "finish_reason": "stop"}]}).encode())

    def log_message(self, *_):
        pass


ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
