#!/usr/bin/env python3
"""Stand-in for the OpenAI-style AI completion server that the SQL IDE's Ask AI calls.

No real completion server can be reached here, so this one answers in its place. It is not
a language model: it reads the table list from the system prompt (the "Table: <name> (...)"
lines the SQL IDE sends) and answers a SELECT over the first table listed, or
"SELECT 1 AS answer;" when none is listed.

Usage:  python3 stubs/llm/llm_server.py PORT      (binds 127.0.0.1 only; PORT 0 picks one)
Point AI Settings at it with Endpoint http://127.0.0.1:PORT and any API key.

POST /v1/chat/completions
  no "Authorization: Bearer <key>"  -> 401 {"error": {"message": ...}}
  otherwise                         -> 200 {"choices": [{"message": {"role": "assistant", "content": SQL}}]}
"""
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PLAIN_NAME = re.compile(r"^[A-Za-z_][A-Za-z0-9_]*$")


def first_table(system_prompt):
    """The first table named on a 'Table: ' line of the system prompt, or None."""
    for line in system_prompt.splitlines():
        line = line.strip()
        if not line.startswith("Table:"):
            continue
        name = line[len("Table:"):].strip()
        # "Table: name (col type, ...)" or just "Table: name"
        if name.endswith(")") and " (" in name:
            name = name[:name.index(" (")]
        if name:
            return name
    return None


def quote(name):
    if PLAIN_NAME.match(name):
        return name
    return '"' + name.replace('"', '""') + '"'


def make_sql(messages):
    system = "\n".join(str(m.get("content") or "") for m in messages
                       if isinstance(m, dict) and m.get("role") == "system")
    table = first_table(system)
    if table is None:
        return "SELECT 1 AS answer;"
    return "SELECT * FROM %s LIMIT 10;" % quote(table)


class Handler(BaseHTTPRequestHandler):
    def send_json(self, status, obj):
        data = json.dumps(obj).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def error(self, status, message):
        self.send_json(status, {"error": {"message": message}})

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length > 0 else b""
        if self.path.split("?")[0] != "/v1/chat/completions":
            self.error(404, "Unknown path: " + self.path)
            return

        auth = self.headers.get("Authorization") or ""
        if not auth.startswith("Bearer ") or not auth[len("Bearer "):].strip():
            self.error(401, "Missing API key: send Authorization: Bearer <key>.")
            return

        try:
            request = json.loads(body.decode("utf-8") or "{}")
            messages = request.get("messages") or []
        except (ValueError, AttributeError):
            self.error(400, "Request body is not valid JSON.")
            return

        self.send_json(200, {
            "object": "chat.completion",
            "model": request.get("model") or "",
            "choices": [{
                "index": 0,
                "message": {"role": "assistant", "content": make_sql(messages)},
                "finish_reason": "stop",
            }],
        })

    def do_GET(self):
        self.error(404, "Only POST /v1/chat/completions is served.")


def main():
    if len(sys.argv) != 2:
        sys.stderr.write("usage: python3 llm_server.py PORT\n")
        sys.exit(2)
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("llm stub listening on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
