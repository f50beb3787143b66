#!/usr/bin/env bash
# Builds, makes Users.sdf beside the program when missing, starts the public IP stand-in, then the program.
set -e
cd "$(dirname "$0")"
dotnet build src
dotnet build stubs/CheckIp
out=src/bin/Debug/net48
[ -f $out/Users.sdf ] || sqlite3 $out/Users.sdf < src/Users.sql
mono stubs/CheckIp/bin/Debug/net48/CheckIp.exe 8089 &
trap "kill $!" EXIT
cd $out
http_proxy=http://127.0.0.1:8089/ mono FC_MOD_Manager_Server.exe
