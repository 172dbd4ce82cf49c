#!/bin/sh
# Builds everything and runs the tests: starts MariaDB when it is not running (with the test
# user), gives the run a fresh data folder, and runs xunit under Mono in a virtual display.
set -e
cd "$(dirname "$0")"
: "${OBDANOR_MYSQL_HOST:=127.0.0.1}" "${OBDANOR_MYSQL_PORT:=3306}" "${OBDANOR_MYSQL_USER:=obdanor}" "${OBDANOR_MYSQL_PASSWORD:=obdanor}"
export OBDANOR_MYSQL_HOST OBDANOR_MYSQL_PORT OBDANOR_MYSQL_USER OBDANOR_MYSQL_PASSWORD
if ! mariadb-admin ping >/dev/null 2>&1; then
    service mariadb start >/dev/null
fi
mariadb -e "CREATE USER IF NOT EXISTS '$OBDANOR_MYSQL_USER'@'$OBDANOR_MYSQL_HOST' IDENTIFIED BY '$OBDANOR_MYSQL_PASSWORD';
            GRANT ALL PRIVILEGES ON *.* TO '$OBDANOR_MYSQL_USER'@'$OBDANOR_MYSQL_HOST'; FLUSH PRIVILEGES;"
XDG_DATA_HOME="$(mktemp -d)"
export XDG_DATA_HOME
dotnet build examples/ExcelHost -v q -nologo
xvfb-run -a dotnet test tests/obdanor.addin.Tests "$@"
