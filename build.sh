#!/bin/bash
# Builds the programs, bundles each into a native exe with mkbundle and lays out install/ as a
# user gets it: Launch.exe, Launch.Update.exe, Launch.config.xml and the starter stand-in in util/1.0.
set -e
cd "$(dirname "$0")"

bundle() # <project folder> <assembly name>
{
    dotnet build -c Release "$1"
    out="$1/bin/Release/net48"
    mkbundle --simple --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config \
        -L "$out" -o "install/$2.exe" "$out/$2.exe"
}

mkdir -p install/util/1.0
bundle src/Launch Launch
bundle src/Updater Launch.Update
cp src/Launch/Launch.config.xml install/
cp stubs/starter.exe install/util/1.0/
