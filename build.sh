#!/bin/bash
# Builds bin/WgsCvt.exe, the Access ODBC driver stand-in (stubs/wgsdb/libaccessodbc.so)
# and, where it is missing, the example WorkgroupShare database from its 2.0 schema.
set -e
cd "$(dirname "$0")"
dotnet build src/wgscvt -c Release -o bin -nologo -v q
odbc=/usr/lib/$(gcc -print-multiarch)/odbc
gcc -shared -fPIC -Wall -o stubs/wgsdb/libaccessodbc.so stubs/wgsdb/accessodbc.c \
    -Wl,--no-as-needed -L"$odbc" -l:libsqlite3odbc.so -Wl,-rpath,"$odbc"
[ -f stubs/wgsdb/WorkgroupShare.db ] || sqlite3 stubs/wgsdb/WorkgroupShare.db < stubs/wgsdb/schema.sql
