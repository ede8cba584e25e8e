#!/usr/bin/env bash
# Installs what is missing, builds, starts the back end (start.sh), loads the test data and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
packages="mono-complete mono-fastcgi-server4 nginx-light mariadb-server python3-aiosmtpd"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi
dotnet build src -nologo -v q
./start.sh
mysql --default-character-set=utf8mb4 kravmaga < tests/seed.sql
dotnet test tests -nologo
