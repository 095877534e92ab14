#!/usr/bin/env python3
"""Stand-in for the outside servers IxleLia talks to, for running it on a machine without them.

Stands in for: the AI providers (OpenAI chat completions, Anthropic messages, Google Gemini
generateContent), their audio transcription endpoints (OpenAI audio/transcriptions, Gemini inline
audio), the licence server (always refuses), the trial server (grants nothing), the update feed
(version and artifact from the command line) and the telemetry endpoint (logs each ping).

Python 3 standard library only. Answers are computed from each request: a report's fields are
filled by plain rules from the transcript in the prompt, chat answers are transcript sentences
that share words with the question, and audio is transcribed by Debian's pocketsphinx_continuous
(packages pocketsphinx, pocketsphinx-en-us; sox converts the upload to 16 kHz mono first).

    python3 stubs/services.py 8765 [--update-version 1.5.0] [--update-artifact build.zip]
                                   [--telemetry-log telemetry.log]

Then start the program with IXLELIA_SERVICE_BASE_URL=http://127.0.0.1:8765. The program keeps
each request's path and query, so routing here looks at the path only.
"""
import argparse
import base64
import email.parser
import email.policy
import hashlib
import json
import os
import re
import subprocess
import sys
import tempfile
import time
import uuid
from collections import Counter
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

ARGS = None
PINGS = 0

STOPWORDS = {
    "en": set("a an the and or but if then so to of in on at by for with from as is are was were be been being "
              "it its this that these those i you he she we they me him her us them my your our their what which "
              "who whom when where why how all any both each few more most other some such no not only own same "
              "than too very can will just do does did done have has had having would should could about into "
              "over after before again further once here there up down out off also let lets ok okay yes yeah "
              "well think know going get got like one two".split()),
    "de": set("der die das und ist nicht ein eine ich wir sie es zu mit auf für den dem von auch noch wird".split()),
    "tr": set("ve bir bu da de için ile ama çok daha gibi olarak var yok ben biz siz onlar şu ne".split()),
    "es": set("el la los las y es no un una que de en con por para pero como más muy yo nosotros".split()),
}
ALL_STOP = set().union(*STOPWORDS.values())
DAYS = r"(monday|tuesday|wednesday|thursday|friday|saturday|sunday|tomorrow|today|tonight|next week|" \
       r"end of (?:the )?(?:day|week|month|quarter)|\d{4}-\d{2}-\d{2}|\d{1,2}(?:st|nd|rd|th)?(?: of)? " \
       r"(?:january|february|march|april|may|june|july|august|september|october|november|december))"
RULES = {
    "decision": r"\b(decid|agree|approv|settled|go with|going with|final|chose|chosen|entschie|karar|decidi)",
    "action": r"(\bwill\b|'ll\b|\bneeds? to\b|\bshould\b|\bmust\b|\bhas to\b|\bhave to\b|\baction\b|\bto-?do\b|"
              r"\bassign|\bby " + DAYS + ")",
    "risk": r"(\?|\brisk|\bconcern|\bissue|\bproblem|\bblock|\bdelay|\bworr|\bunclear|\bnot sure|\bunknown|\bdanger)",
    "follow": r"(\bnext (?:week|meeting|time|call|sprint)|\bfollow[- ]?up|\blater\b|\brevisit|\bdefer|\bpostpone|"
              r"\btomorrow\b|\bcome back to\b)",
}


# ---------------------------------------------------------------- transcript text rules

def sentences_of(text, speakers=True):
    """Splits transcript text into (speaker, sentence) pairs; timestamps are dropped."""
    out = []
    for line in text.splitlines():
        line = re.sub(r"^\s*\[?\(?\d{1,2}:\d{2}(?::\d{2})?(?:[.,]\d+)?\]?\)?\s*(-->\s*\S+\s*)?", "", line).strip()
        if not line:
            continue
        speaker = None
        m = speakers and re.match(r"^([A-Z][\w .'-]{0,30}):\s+(.*)$", line)
        if m:
            speaker, line = m.group(1).strip(), m.group(2)
        for part in re.split(r"(?<=[.!?])\s+", line):
            part = part.strip()
            if len(part) > 1:
                out.append((speaker, part))
    return out


def words_of(text):
    return [w for w in re.findall(r"[^\W\d_]+", text.lower()) if len(w) > 2 and w not in ALL_STOP]


def stem(word):
    return word[:-1] if word.endswith("s") and len(word) > 4 else word


def detect_language(text):
    tokens = re.findall(r"[^\W\d_]+", text.lower())
    scores = {lang: sum(t in stop for t in tokens) for lang, stop in STOPWORDS.items()}
    best = max(scores, key=scores.get)
    return best if scores[best] > 0 else "en"


def owner_of(speaker, sentence):
    if speaker and re.search(r"\b(I will|I'll|I can|I am going to|I'm going to|let me)\b", sentence, re.I):
        return speaker
    m = re.match(r"^([A-Z][a-z]+)\b", sentence)
    if m and m.group(1).lower() not in ALL_STOP:
        return m.group(1)
    m = re.search(r"\b([A-Z][a-z]+) (?:will|should|needs? to|has to|is going to)\b", sentence)
    if m and m.group(1).lower() not in ALL_STOP:
        return m.group(1)
    return "Unassigned"


def due_of(sentence):
    m = re.search(r"\b" + DAYS + r"\b", sentence, re.I)
    return m.group(1).capitalize() if m else "Not specified"


class Source:
    """What the report is made from: transcript sentences, and merged chunk analyses if sent."""

    def __init__(self, system, prompt):
        self.system = system
        chunks = between(prompt, "--- CHUNK ANALYSES ---", "--- END ---")
        self.given = {}
        text = between(prompt, "--- TRANSCRIPT START ---", "--- TRANSCRIPT END ---")
        if chunks is not None:
            try:
                for analysis in json.loads(chunks):
                    for key, value in analysis.items():
                        items = value if isinstance(value, list) else [value]
                        bucket = self.given.setdefault(key.lower(), [])
                        bucket.extend(i for i in items if i and i not in bucket)
            except (ValueError, AttributeError):
                self.given = {}
            text = "\n".join(str(v) for values in self.given.values() for v in values)
        self.text = text if text is not None else prompt
        self.sentences = sentences_of(self.text, speakers=not self.given)
        override = re.search(r'Set "reportLanguage" to "([a-z]{2})"', system or "")
        self.language = override.group(1) if override else detect_language(self.text)

    def matching(self, rule):
        seen, out = set(), []
        for speaker, text in self.sentences:
            if re.search(RULES[rule], text, re.I) and text not in seen:
                seen.add(text)
                out.append((speaker, text))
        return out[:8]

    def topics(self):
        counts = Counter(stem(w) for _, t in self.sentences for w in words_of(t))
        out = []
        for word, _ in counts.most_common(5):
            first = next(t for _, t in self.sentences if word in map(stem, words_of(t)))
            out.append(f"{word.capitalize()}: {first}")
        return out

    def notes(self):
        count = len(re.findall(r"\w+", self.text))
        notes = [f"Made from {count} words in {len(self.sentences)} sentences of transcript "
                 f"(language detected: {self.language})."]
        if count < 200:
            notes.append("The transcript is short (under 200 words), so the report is brief.")
        speakers = sorted({s for s, _ in self.sentences if s})
        if speakers:
            notes.append("Speakers named in the transcript: " + ", ".join(speakers) + ".")
        return notes

    def sentences_for(self, name):
        key = name.lower()
        if key in self.given:
            return [(None, v if isinstance(v, str) else json.dumps(v)) for v in self.given[key]]
        for rule, keys in (("decision", ("decision",)), ("action", ("action", "task", "todo")),
                           ("risk", ("risk", "question", "concern", "issue")), ("follow", ("follow", "next"))):
            if any(k in key for k in keys):
                return self.matching(rule)
        if "topic" in key:
            return [(None, t) for t in self.topics()]
        if "note" in key or "confidence" in key:
            return [(None, t) for t in self.notes()]
        wanted = set(map(stem, words_of(re.sub(r"([a-z])([A-Z])", r"\1 \2", name))))
        hits = [(s, t) for s, t in self.sentences if wanted & set(map(stem, words_of(t)))]
        return (hits or self.sentences)[:5]


def between(text, start, end):
    i = text.find(start)
    if i < 0:
        return None
    j = text.find(end, i + len(start))
    return text[i + len(start):j if j >= 0 else len(text)].strip()


def fill(schema, name, source, speaker=None, sentence=None):
    """A value for one schema node, computed from the source by the field's name and type."""
    kind = schema.get("type")
    if isinstance(kind, list):
        kind = next((k for k in kind if k != "null"), "string")
    kind = (kind or "").lower()
    if "enum" in schema:
        return schema["enum"][0]
    key = name.lower()
    if kind == "object" or "properties" in schema:
        props = schema.get("properties", {})
        return {k: fill(props.get(k, {}), k, source, speaker, sentence)
                for k in (schema.get("required") or list(props))}
    if kind == "array":
        item = schema.get("items", {"type": "string"})
        return [fill(item, name, source, s, t) for s, t in source.sentences_for(name)]
    if kind in ("integer", "number"):
        return len(source.sentences)
    if kind == "boolean":
        return bool(source.sentences)
    # Strings.
    if sentence is not None:
        if any(k in key for k in ("owner", "assignee", "who", "speaker")):
            return owner_of(speaker, sentence)
        if any(k in key for k in ("due", "deadline", "date", "when")):
            return due_of(sentence)
        return sentence
    if "language" in key:
        return source.language
    if "summary" in key:
        given = source.given.get("summary")
        if given:
            return " ".join(given)
        first = " ".join(t for _, t in source.sentences[:3])
        topics = [t.split(":")[0] for t in source.topics()[:3]]
        return (first + (" Main subjects: " + ", ".join(topics) + "." if topics else "")).strip()
    pairs = source.sentences_for(name)
    return pairs[0][1] if pairs else ""


def chat_answer(system, turns):
    """Transcript sentences sharing words with the last user turn, in transcript order; for a
    question about the speakers, each named speaker with their first sentence."""
    question = next((t for r, t in reversed(turns) if r == "user"), "")
    transcript = system.split("Transcript:\n", 1)[1] if "Transcript:\n" in system else system
    if "speaker" in question.lower():
        # Each named speaker with the first thing they said.
        firsts = {}
        for speaker, text in sentences_of(transcript):
            if speaker:
                firsts.setdefault(speaker, text)
        if firsts:
            return "Speakers in the transcript:\n" + "\n".join(f"- {name}: said \"{text}\"" for name, text in firsts.items())
    wanted = set(map(stem, words_of(question)))
    scored, seen = [], set()
    for index, (speaker, text) in enumerate(sentences_of(transcript)):
        score = len(wanted & set(map(stem, words_of(text))))
        if score and text not in seen:
            seen.add(text)
            scored.append((score, index, (speaker + ": " if speaker else "") + text))
    best = sorted(sorted(scored, reverse=True)[:3], key=lambda x: x[1])
    if not best:
        return "The transcript does not say anything about that."
    return "From the transcript:\n" + "\n".join("- " + text for _, _, text in best)


def structured_answer(schema, system, prompt):
    return fill(schema, "", Source(system, prompt))


# ---------------------------------------------------------------- speech to text

def transcribe(data, filename):
    """Runs pocketsphinx over the audio; returns (text, duration, [(start, end, text)])."""
    with tempfile.TemporaryDirectory(prefix="ixlelia-stt-") as tmp:
        ext = os.path.splitext(filename or "")[1].lstrip(".").lower() or "wav"
        src = os.path.join(tmp, "upload." + ext)
        wav = os.path.join(tmp, "speech.wav")
        with open(src, "wb") as f:
            f.write(data)
        conv = subprocess.run(["sox", src, "-r", "16000", "-c", "1", "-b", "16", "-e", "signed-integer", wav],
                              capture_output=True, text=True)
        if conv.returncode != 0:
            raise ValueError("Audio file could not be decoded: " + conv.stderr.strip())
        duration = float(subprocess.run(["soxi", "-D", wav], capture_output=True, text=True).stdout or 0)
        run = subprocess.run(["pocketsphinx_continuous", "-infile", wav, "-time", "yes", "-logfn", os.devnull],
                             capture_output=True, text=True)
    segments, words = [], []
    for line in run.stdout.splitlines():
        m = re.match(r"^(\S+) (\d+\.\d+) (\d+\.\d+) [\d.]+$", line)
        if not m:
            continue
        token, start, end = m.group(1), float(m.group(2)), float(m.group(3))
        if token == "</s>" and words:
            segments.append((words[0][0], words[-1][1], " ".join(w for _, _, w in words)))
            words = []
        elif not token.startswith(("<", "[", "++")):
            words.append((start, end, re.sub(r"\(\d+\)$", "", token)))
    if words:
        segments.append((words[0][0], words[-1][1], " ".join(w for _, _, w in words)))
    return " ".join(s[2] for s in segments), duration, segments


# ---------------------------------------------------------------- HTTP

def text_of(content):
    """Message content as text, whether a string or a list of blocks."""
    if isinstance(content, str):
        return content
    if isinstance(content, list):
        return "\n".join(b.get("text", "") for b in content if isinstance(b, dict))
    return ""


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, status, body, content_type="application/json"):
        data = body if isinstance(body, bytes) else (
            body.encode() if isinstance(body, str) else json.dumps(body, ensure_ascii=False).encode())
        self.send_response(status)
        self.send_header("Content-Type", content_type + ("; charset=utf-8" if not isinstance(body, bytes) else ""))
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return data
                data += self.rfile.read(size)
                self.rfile.readline()
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length else b""

    def json_body(self):
        return json.loads(self.body() or b"{}")

    def do_GET(self):
        path = urlparse(self.path).path
        if path == "/updates/latest.json":
            return self.update_feed()
        if ARGS.update_artifact and path == "/updates/" + os.path.basename(ARGS.update_artifact):
            with open(ARGS.update_artifact, "rb") as f:
                return self.reply(200, f.read(), "application/octet-stream")
        self.reply(404, {"error": f"Nothing is served at GET {path}."})

    def do_POST(self):
        url = urlparse(self.path)
        path = url.path
        try:
            if path == "/v1/chat/completions":
                return self.openai_chat()
            if path == "/v1/audio/transcriptions":
                return self.openai_transcription()
            if path == "/v1/messages":
                return self.anthropic_messages()
            m = re.match(r"^/v1beta/models/([^/:]+):generateContent$", path)
            if m:
                return self.gemini_generate(m.group(1), parse_qs(url.query))
            m = re.match(r"^/v1/licenses/(activate|validate|deactivate)$", path)
            if m:
                return self.licence(m.group(1))
            if path == "/api/trial/start":
                return self.trial()
            if path == "/api/telemetry":
                return self.telemetry()
            self.reply(404, {"error": f"Nothing is served at POST {path}."})
        except (ValueError, KeyError, TypeError) as ex:
            self.reply(400, {"error": {"message": f"Bad request: {ex}", "type": "invalid_request_error"}})

    # ---- OpenAI
    def openai_chat(self):
        auth = self.headers.get("Authorization", "")
        req = self.json_body()
        if not auth.startswith("Bearer ") or not auth[7:].strip():
            return self.reply(401, {"error": {"message": "You didn't provide an API key.",
                                              "type": "invalid_request_error", "code": "invalid_api_key"}})
        messages = req["messages"]
        system = "\n".join(text_of(m.get("content")) for m in messages if m.get("role") in ("system", "developer"))
        turns = [(m.get("role"), text_of(m.get("content"))) for m in messages
                 if m.get("role") not in ("system", "developer")]
        fmt = req.get("response_format") or {}
        if fmt.get("type") == "json_schema":
            content = json.dumps(structured_answer(fmt["json_schema"]["schema"], system,
                                                   "\n".join(t for _, t in turns)), ensure_ascii=False)
        else:
            content = chat_answer(system, turns)
        self.reply(200, {
            "id": "chatcmpl-" + uuid.uuid4().hex[:24], "object": "chat.completion", "created": int(time.time()),
            "model": req.get("model", ""),
            "choices": [{"index": 0, "message": {"role": "assistant", "content": content, "refusal": None},
                         "finish_reason": "stop"}],
            "usage": usage(json.dumps(messages), content, "prompt_tokens", "completion_tokens", "total_tokens"),
        })

    def openai_transcription(self):
        auth = self.headers.get("Authorization", "")
        if not auth.startswith("Bearer ") or not auth[7:].strip():
            return self.reply(401, {"error": {"message": "You didn't provide an API key.",
                                              "type": "invalid_request_error", "code": "invalid_api_key"}})
        fields, files = parse_multipart(self.headers.get("Content-Type", ""), self.body())
        if "file" not in files:
            return self.reply(400, {"error": {"message": "Missing required parameter: 'file'.",
                                              "type": "invalid_request_error", "param": "file"}})
        fmt = fields.get("response_format", "json")
        if fmt not in ("json", "text", "verbose_json"):
            return self.reply(400, {"error": {"message": f"Unsupported response_format '{fmt}' in this stand-in.",
                                              "type": "invalid_request_error", "param": "response_format"}})
        text, duration, segments = transcribe(files["file"][1], files["file"][0])
        if fmt == "text":
            return self.reply(200, text + "\n", "text/plain")
        if fmt == "json":
            return self.reply(200, {"text": text})
        self.reply(200, {
            "task": "transcribe", "language": "english", "duration": duration, "text": text,
            "segments": [{"id": i, "seek": 0, "start": s, "end": e, "text": " " + t, "tokens": [],
                          "temperature": 0.0, "avg_logprob": 0.0, "compression_ratio": 1.0, "no_speech_prob": 0.0}
                         for i, (s, e, t) in enumerate(segments)],
        })

    # ---- Anthropic
    def anthropic_messages(self):
        req = self.json_body()
        if not self.headers.get("x-api-key", "").strip():
            return self.reply(401, {"type": "error", "error": {"type": "authentication_error",
                                                               "message": "x-api-key header is required"}})
        if not self.headers.get("anthropic-version") or "max_tokens" not in req:
            missing = "anthropic-version header" if not self.headers.get("anthropic-version") else "max_tokens"
            return self.reply(400, {"type": "error", "error": {"type": "invalid_request_error",
                                                               "message": f"{missing}: Field required"}})
        system = text_of(req.get("system", ""))
        turns = [(m.get("role"), text_of(m.get("content"))) for m in req["messages"]]
        choice = req.get("tool_choice") or {}
        tool = next((t for t in req.get("tools", []) if t.get("name") == choice.get("name")), None)
        if choice.get("type") == "tool" and tool:
            value = structured_answer(tool["input_schema"], system, "\n".join(t for _, t in turns))
            content = [{"type": "tool_use", "id": "toolu_" + uuid.uuid4().hex[:24], "name": tool["name"],
                        "input": value}]
            stop, out = "tool_use", json.dumps(value)
        else:
            out = chat_answer(system, turns)
            content, stop = [{"type": "text", "text": out}], "end_turn"
        self.reply(200, {"id": "msg_" + uuid.uuid4().hex[:24], "type": "message", "role": "assistant",
                         "model": req.get("model", ""), "content": content, "stop_reason": stop,
                         "stop_sequence": None,
                         "usage": usage(json.dumps(req["messages"]) + system, out, "input_tokens", "output_tokens")})

    # ---- Google
    def gemini_generate(self, model, query):
        req = self.json_body()
        if not (self.headers.get("x-goog-api-key", "").strip() or query.get("key")):
            return self.reply(403, {"error": {"code": 403, "status": "PERMISSION_DENIED",
                                              "message": "Method doesn't allow unregistered callers. "
                                                         "Please use API Key or other form of API consumer identity."}})
        system = "\n".join(p.get("text", "") for p in (req.get("systemInstruction") or {}).get("parts", []))
        turns, audio = [], None
        for c in req["contents"]:
            for p in c.get("parts", []):
                blob = p.get("inline_data") or p.get("inlineData")
                if blob and (blob.get("mime_type") or blob.get("mimeType", "")).startswith("audio/"):
                    audio = base64.b64decode(blob["data"])
            turns.append(("assistant" if c.get("role") == "model" else "user",
                          "\n".join(p.get("text", "") for p in c.get("parts", []))))
        config = req.get("generationConfig") or {}
        schema = config.get("responseSchema") or config.get("responseJsonSchema")
        if audio is not None:
            out = transcribe(audio, "audio.wav")[0]
        elif schema:
            out = json.dumps(structured_answer(schema, system, "\n".join(t for _, t in turns)), ensure_ascii=False)
        else:
            out = chat_answer(system, turns)
        self.reply(200, {
            "candidates": [{"content": {"role": "model", "parts": [{"text": out}]}, "finishReason": "STOP",
                            "index": 0}],
            "usageMetadata": usage(json.dumps(req.get("contents")) + system, out, "promptTokenCount",
                                   "candidatesTokenCount", "totalTokenCount"),
            "modelVersion": model,
        })

    # ---- licence server: always refuses
    def licence(self, action):
        form = {k: v[0] for k, v in parse_qs(self.body().decode()).items()}
        flag = {"activate": "activated", "validate": "valid", "deactivate": "deactivated"}[action]
        key = form.get("license_key", "").strip()
        if not key:
            status, error = 400, "The license key field is required."
        elif action == "activate" and not form.get("instance_name", "").strip():
            status, error = 400, "The instance name field is required."
        elif action != "activate" and not form.get("instance_id", "").strip():
            status, error = 400, "The instance id field is required."
        else:
            status, error = 404, f"license_key not found. (stand-in refuses every key, got ...{key[-4:]})"
        self.reply(status, {flag: False, "error": error, "license_key": None, "instance": None, "meta": None})

    # ---- trial server: grants nothing
    def trial(self):
        req = self.json_body()
        machine = str(req.get("machineId", ""))
        self.reply(403, {"status": "denied", "machineId": machine,
                         "error": f"No trial is granted to machine {machine[:12] or '(none)'} by this stand-in."})

    # ---- update feed
    def update_feed(self):
        host = self.headers.get("Host", f"127.0.0.1:{ARGS.port}")
        feed = {"version": ARGS.update_version, "url": f"http://{host}/download",
                "notes": f"Version {ARGS.update_version} (served by the update-feed stand-in)."}
        if ARGS.update_artifact:
            with open(ARGS.update_artifact, "rb") as f:
                sha = hashlib.sha256(f.read()).hexdigest()
            feed["artifact"] = {"url": f"http://{host}/updates/{os.path.basename(ARGS.update_artifact)}",
                                "sha256": sha}
        self.reply(200, feed)

    # ---- telemetry
    def telemetry(self):
        global PINGS
        ping = self.json_body()
        PINGS += 1
        line = json.dumps({"received": datetime.now(timezone.utc).isoformat(), "ping": ping}, ensure_ascii=False)
        print("TELEMETRY " + line, flush=True)
        if ARGS.telemetry_log:
            with open(ARGS.telemetry_log, "a", encoding="utf-8") as f:
                f.write(line + "\n")
        self.reply(200, {"ok": True, "pings": PINGS})


def usage(prompt, output, in_name, out_name, total_name=None):
    counts = {in_name: max(1, len(prompt) // 4), out_name: max(1, len(output) // 4)}
    if total_name:
        counts[total_name] = counts[in_name] + counts[out_name]
    return counts


def parse_multipart(content_type, body):
    """Returns ({field: text}, {field: (filename, bytes)}) from a multipart/form-data body."""
    message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
        b"Content-Type: " + content_type.encode() + b"\r\n\r\n" + body)
    fields, files = {}, {}
    for part in message.iter_parts():
        name = part.get_param("name", header="content-disposition")
        data = part.get_payload(decode=True) or b""
        if part.get_filename():
            files[name] = (part.get_filename(), data)
        else:
            fields[name] = data.decode("utf-8", "replace").strip()
    return fields, files


def main():
    global ARGS
    parser = argparse.ArgumentParser(description="Stand-in servers for IxleLia on 127.0.0.1.")
    parser.add_argument("port", type=int)
    parser.add_argument("--update-version", default="0.0.0", help="version the update feed names")
    parser.add_argument("--update-artifact", help="file the update feed offers, with its sha256")
    parser.add_argument("--telemetry-log", help="file that each telemetry ping is appended to")
    ARGS = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler)
    print(f"IxleLia stand-ins on http://127.0.0.1:{ARGS.port} (update feed version {ARGS.update_version})",
          flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
