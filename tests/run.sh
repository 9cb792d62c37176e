#!/usr/bin/env bash
# Builds the whole solution and runs all tests on this machine (Debian, as root): installs Mono and
# MariaDB from Debian's packages when they are missing, starts MariaDB with the test user and the
# stand-in Uber Eats API on loopback, then runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v mono >/dev/null || ! command -v mariadbd >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete mariadb-server >/dev/null
fi
mysqladmin ping --silent 2>/dev/null || service mariadb start
mysql -uroot <<'SQL'
CREATE USER IF NOT EXISTS 'menumanager'@'127.0.0.1' IDENTIFIED BY 'menumanager';
CREATE USER IF NOT EXISTS 'menumanager'@'localhost' IDENTIFIED BY 'menumanager';
GRANT ALL PRIVILEGES ON `menumanager\_test%`.* TO 'menumanager'@'127.0.0.1';
GRANT ALL PRIVILEGES ON `menumanager\_test%`.* TO 'menumanager'@'localhost';
SQL

dotnet build MenuManager.sln

export UBEREATS_API_URL=http://127.0.0.1:5089 UBEREATS_CLIENT_ID=test-client UBEREATS_CLIENT_SECRET=test-secret
dotnet stubs/UberEatsApi/bin/Debug/net10.0/UberEatsApi.dll --urls "$UBEREATS_API_URL" \
    --ClientId "$UBEREATS_CLIENT_ID" --ClientSecret "$UBEREATS_CLIENT_SECRET" >/dev/null &
api=$!
trap 'kill $api' EXIT
for _ in $(seq 60); do
    (exec 3<>/dev/tcp/127.0.0.1/5089) 2>/dev/null && break
    sleep 0.5
done

dotnet test tests/MenuManager.Tests --no-build
