#!/usr/bin/env bash
# Installs what the build and the tests need, starts the stand-ins, builds both parts and runs the tests.
set -e
cd "$(dirname "$0")/.."
apt-get update -q >/dev/null
DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-complete postgresql python3-aiosmtpd libarchive-tools \
    xvfb xauth xdotool >/dev/null
service postgresql start >/dev/null && su postgres -c "dropdb --if-exists --force rfid"  # the tests start from the schema
bash stubs/services.sh
dotnet build Attendance.slnx -v q -nologo
cd tests/bin
MONO_IOMAP=all xvfb-run -a mono xunit.console.exe Tests.dll -noappdomain
