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
# -ac: no cookie to lose on the way to the test host; a display that did not come up says why.
xvfb-run -a -e "$XDG_DATA_HOME/xvfb.log" -s "-ac -screen 0 1280x1024x24" sh -c '
    [ -S "/tmp/.X11-unix/X${DISPLAY#:}" ] || { cat "$XDG_DATA_HOME/xvfb.log"; echo "Xvfb did not start"; exit 1; } >&2
    exec dotnet test tests/obdanor.addin.Tests "$@"' sh "$@"
