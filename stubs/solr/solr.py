#!/usr/bin/env python3
"""Stand-in for the Solr server (not to be had here): serves the documents of a JSON file on 127.0.0.1.

Usage: solr.py <port> <documents.json>
Any path ending in /select (paged: start, rows) or /export (every match) answers the parameters the
query builder posts: q, fq, fl, start, rows, wt (json or csv), csv.header, json.facet (terms facets
with offset, limit, mincount, numBuckets and min/max of a field). Every answer is computed from the documents.
"""
import csv
import fnmatch
import io
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

TOKEN = re.compile(r'\s*(\(|\)|"(?:[^"\\]|\\.)*"|(?:[^\s()"\\]|\\.)+(?:"(?:[^"\\]|\\.)*")?)')


def unescape(text):
    return re.sub(r'\\(.)', r'\1', text)


def values(doc, field):
    value = doc.get(field)
    if value is None:
        return []
    return [str(v) for v in value] if isinstance(value, list) else [str(value)]


def term_matches(value, term):
    value, term = value.lower(), term.lower()
    if '*' in term or '?' in term:
        return fnmatch.fnmatchcase(value, term)
    return value == term or term in re.split(r'[^0-9a-z]+', value)


def parse_query(text):
    """Parses a query into a function of a document: field:value, "phrases", AND, OR, NOT, parentheses."""
    tokens = [t for t in TOKEN.findall(text or '*:*')]
    pos = [0]

    def peek():
        return tokens[pos[0]] if pos[0] < len(tokens) else None

    def take():
        pos[0] += 1
        return tokens[pos[0] - 1]

    def parse_or():
        left = parse_and()
        while peek() not in (None, ')'):
            if peek() == 'OR':
                take()
            right = parse_and()
            left = (lambda a, b: lambda d: a(d) or b(d))(left, right)
        return left

    def parse_and():
        left = parse_unary()
        while peek() == 'AND':
            take()
            right = parse_unary()
            left = (lambda a, b: lambda d: a(d) and b(d))(left, right)
        return left

    def parse_unary():
        token = take() if peek() is not None else None
        if token is None:
            raise ValueError('query ends too early: ' + text)
        if token == 'NOT':
            inner = parse_unary()
            return lambda d: not inner(d)
        if token == '(':
            inner = parse_or()
            if take() != ')':
                raise ValueError('missing ) in ' + text)
            return inner
        if token == '*:*':
            return lambda d: True
        field, term = None, token
        match = re.match(r'((?:[^:\\"]|\\.)+):(.*)$', token)
        if match:
            field, term = unescape(match.group(1)), match.group(2)
        phrase = term.startswith('"')
        term = unescape(term[1:-1] if phrase else term)
        if field and term == '*':
            return lambda d: bool(values(d, field))

        def matches(value):
            return value.lower() == term.lower() if phrase else term_matches(value, term)
        if field:
            return lambda d: any(matches(v) for v in values(d, field))
        return lambda d: any(matches(v) for f in d for v in values(d, f))

    query = parse_or()
    if peek() is not None:
        raise ValueError('unexpected %s in %s' % (peek(), text))
    return query


def facets(docs, spec):
    result = {'count': len(docs)}
    for name, facet in json.loads(spec).items():
        groups = {}
        for doc in docs:
            for value in values(doc, facet['field']):
                groups.setdefault(value, []).append(doc)
        buckets = [(v, g) for v, g in groups.items() if len(g) >= facet.get('mincount', 1)]
        buckets.sort(key=lambda b: (-len(b[1]), b[0]))
        offset = facet.get('offset', 0)
        page = buckets[offset:offset + facet.get('limit', 10)]
        out = []
        for value, group in page:
            bucket = {'val': value, 'count': len(group)}
            for stat, function in facet.get('facet', {}).items():
                kind, field = re.match(r'(min|max)\((.*)\)$', function).groups()
                found = [v for d in group for v in values(d, field)]
                bucket[stat] = (min if kind == 'min' else max)(found) if found else None
            out.append(bucket)
        result[name] = {'buckets': out}
        if facet.get('numBuckets'):
            result[name]['numBuckets'] = len(buckets)
    return result


class Handler(BaseHTTPRequestHandler):
    documents = []

    def do_GET(self):
        self.answer(urlparse(self.path).query)

    def do_POST(self):
        length = int(self.headers.get('Content-Length', 0))
        self.answer(self.rfile.read(length).decode('utf-8'))

    def answer(self, body):
        path = urlparse(self.path).path
        if not path.endswith(('/select', '/export')):
            return self.reply(404, 'text/plain', 'no handler for ' + path)
        params = parse_qs(body, keep_blank_values=True)
        param = lambda name, default=None: params.get(name, [default])[0]
        try:
            tests = [parse_query(param('q', '*:*'))] + [parse_query(f) for f in params.get('fq', [])]
        except ValueError as e:
            return self.reply(400, 'text/plain', str(e))
        docs = [d for d in self.documents if all(t(d) for t in tests)]
        fields = [f for f in (param('fl') or '').split(',') if f]
        page = docs
        if path.endswith('/select'):
            start = int(param('start', 0))
            page = docs[start:start + int(param('rows', 10))]
        if param('wt', 'json') == 'csv':
            fields = fields or sorted({f for d in page for f in d})
            out = io.StringIO()
            writer = csv.writer(out, lineterminator='\n')
            if (param('csv.header', 'true') or 'true').lower() != 'false':
                writer.writerow(fields)
            for doc in page:
                writer.writerow([','.join(values(doc, f)) for f in fields])
            return self.reply(200, 'text/csv; charset=utf-8', out.getvalue())
        result = {'responseHeader': {'status': 0},
                  'response': {'numFound': len(docs), 'start': int(param('start', 0)),
                               'docs': [{f: d[f] for f in d if not fields or f in fields} for d in page]}}
        if param('json.facet'):
            result['facets'] = facets(docs, param('json.facet'))
        self.reply(200, 'application/json', json.dumps(result))

    def reply(self, status, content_type, text):
        data = text.encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(data)))
        self.send_header('Connection', 'close')
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == '__main__':
    with open(sys.argv[2]) as f:
        Handler.documents = json.load(f)
    server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler)
    print('listening', server.server_address[1], flush=True)
    server.serve_forever()
