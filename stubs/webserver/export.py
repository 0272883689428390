#!/usr/bin/env python3
"""Stand-in for the product's web server, doing its part for one export: inserts the download row,
writes <restore folder>/<downloadGUID>/Parameters.txt and runs CVExportSearchResults.

Usage: export.py <downloadGUID> <exportName> <exportType> <fileType> <writer> <request.xml> [line4 [line5 [line6]]]
Settings as the program reads them: CV_DB, CV_RESTORE_FOLDER (see the README).
"""
import os
import subprocess
import sys
import tempfile

HERE = os.path.dirname(os.path.abspath(__file__))
PROGRAM = os.path.join(HERE, '..', '..', 'src', 'bin', 'Debug', 'net10.0', 'CVExportSearchResults')
NPGSQL_TO_LIBPQ = {'host': 'PGHOST', 'port': 'PGPORT', 'username': 'PGUSER', 'password': 'PGPASSWORD', 'database': 'PGDATABASE'}

guid, export_name, export_type, file_type, writer, request_file = sys.argv[1:7]
env = dict(os.environ)
connection = os.environ.get('CV_DB', 'Host=127.0.0.1;Username=postgres;Password=postgres;Database=cvexport')
for part in filter(None, connection.split(';')):
    key, value = part.split('=', 1)
    if key.strip().lower() in NPGSQL_TO_LIBPQ:
        env[NPGSQL_TO_LIBPQ[key.strip().lower()]] = value.strip()
subprocess.run(['psql', '-qX', '-v', 'ON_ERROR_STOP=1', '-v', 'guid=' + guid], env=env, check=True,
               input=b"INSERT INTO downloads (guid) VALUES (:'guid') ON CONFLICT (guid) DO UPDATE SET status = 0;")
restore = os.environ.get('CV_RESTORE_FOLDER', os.path.join(tempfile.gettempdir(), 'CVRestore'))
os.makedirs(os.path.join(restore, guid), exist_ok=True)
with open(request_file) as f:
    request = ' '.join(line.strip() for line in f)
with open(os.path.join(restore, guid, 'Parameters.txt'), 'w') as f:
    f.write('\n'.join([export_type, file_type, writer, request] + sys.argv[7:]) + '\n')
sys.exit(subprocess.run([PROGRAM, guid, export_name, 'Instance001']).returncode)
