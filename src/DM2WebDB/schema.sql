-- Tables of the web server's database that the export process reads and writes
CREATE TABLE IF NOT EXISTS downloads (
    guid text PRIMARY KEY,
    status int NOT NULL DEFAULT 0,
    progress int NOT NULL DEFAULT 0,
    message text,
    file_name text,
    size_kb bigint NOT NULL DEFAULT 0,
    process_id int,
    exporter_process_id int,
    job_state int
);
CREATE TABLE IF NOT EXISTS containers (id int PRIMARY KEY, guid text NOT NULL);
CREATE TABLE IF NOT EXISTS users (guid text PRIMARY KEY, name text NOT NULL);
CREATE TABLE IF NOT EXISTS tags (guid text PRIMARY KEY, name text NOT NULL);
CREATE TABLE IF NOT EXISTS user_comments (
    container_guid text NOT NULL,
    document_id text NOT NULL,
    comment text NOT NULL,
    user_name text NOT NULL,
    modified_time timestamptz NOT NULL
);
