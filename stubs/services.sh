#!/usr/bin/env bash
# Starts the stand-ins that the RFID program talks to, all on 127.0.0.1: PostgreSQL for SQL Server (the
# stand-in's helpers and the schema are loaded when the database is first made), gateway.py for the SMS gateway
# and the notification API (port 8035), and Debian's aiosmtpd for the mail server (port 2525).
# What they are sent goes to run/ at the root: run/outbox.jsonl and run/mail/new/.
set -e
cd "$(dirname "$0")/.."
mkdir -p run
service postgresql start >/dev/null
if [ -z "$(su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = 'rfid'\"")" ]; then
    su postgres -c "psql -q -c \"CREATE ROLE rfid LOGIN PASSWORD 'rfid'\" -c 'CREATE DATABASE rfid OWNER rfid'"
    PGPASSWORD=rfid psql -q -h 127.0.0.1 -U rfid -d rfid -v ON_ERROR_STOP=1 -f stubs/mssql.sql -f EvneNor/Database/schema.sql
fi
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
listening 8035 || (nohup python3 stubs/gateway.py 8035 run/outbox.jsonl >run/gateway.log 2>&1 &)
listening 2525 || (nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox run/mail >run/smtp.log 2>&1 &)
for _ in $(seq 50); do listening 8035 && listening 2525 && exit 0; sleep 0.2; done
echo "the gateway or the mail server did not start: see run/" >&2; exit 1
