#!/bin/sh
# Builds the native stand-ins (see the README) into $1 and writes there the odbcinst.ini that registers
# the Access driver stand-in under the Access driver's name; point ODBCSYSINI at $1 to use it.
set -e
out=$(cd "$1" && pwd)
here=$(dirname "$0")
odbc=/usr/lib/$(gcc -print-multiarch)/odbc
gcc -shared -fPIC -o "$out/libuser32.so" "$here/user32.c"
gcc -shared -fPIC -DSQLITE_ODBC_DRIVER="\"$odbc/libsqlite3odbc.so\"" -o "$out/libaccessodbc.so" "$here/accessodbc.c" \
    -L"$odbc" -Wl,-rpath,"$odbc" -Wl,--no-as-needed -l:libsqlite3odbc.so -ldl
printf '[Microsoft Access Driver (*.mdb, *.accdb)]\nDescription=Stand-in: SQLite ODBC driver behind the Access driver name\nDriver=%s\n' \
    "$out/libaccessodbc.so" > "$out/odbcinst.ini"
