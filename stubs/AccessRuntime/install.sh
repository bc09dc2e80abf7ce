#!/bin/sh
# Installs the stand-ins for the Access runtime and Windows Installer where the program looks for them:
# MSACCESS.EXE where Mono, which reports no Program Files folder, maps "\Microsoft Office\AccessRT2007",
# and msiexec and msiexec.exe on PATH.
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q -o bin/out AccessRuntime.csproj
mkdir -p "/Microsoft Office/AccessRT2007"
cp bin/out/MSACCESS.exe "/Microsoft Office/AccessRT2007/MSACCESS.EXE"
install -m 755 msiexec /usr/local/bin/msiexec
install -m 755 msiexec /usr/local/bin/msiexec.exe
