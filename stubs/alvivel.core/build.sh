#!/bin/sh
# Builds the stand-in native engine as OUTDIR/alvivel.core.dll (a Linux shared object with the
# name the add-in loads), next to a copy of libduckdb.so.
# Usage: build.sh OUTDIR DUCKDB_NATIVE_DIR   (DUCKDB_NATIVE_DIR holds libduckdb.so)
set -e
OUT="$1"; DUCK="$2"
[ -n "$OUT" ] && [ -f "$DUCK/libduckdb.so" ] || { echo "usage: $0 OUTDIR DUCKDB_NATIVE_DIR" >&2; exit 2; }
HERE="$(cd "$(dirname "$0")" && pwd)"
mkdir -p "$OUT"
cp -f "$DUCK/libduckdb.so" "$OUT/libduckdb.so"
gcc -shared -fPIC -O2 -Wall -fvisibility=hidden -o "$OUT/alvivel.core.dll" "$HERE/alvivel_core.c" \
    $(mariadb_config --cflags) -L"$OUT" -lduckdb $(mariadb_config --libs) -lpthread -Wl,-rpath,'$ORIGIN'
