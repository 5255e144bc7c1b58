#!/bin/sh
# Builds the stand-ins in stubs/ and every program that compiles, into bin/.
set -e
cd "$(dirname "$0")"
mkdir -p bin
for dir in stubs/*/; do
	lib=$(basename "$dir")
	gcc -shared -fPIC -O2 -o "bin/libnhc_$lib.so" "$dir"*.c $(cat "$dir/ldflags" 2>/dev/null)
done
for project in 003_GarvetraMessages/nhcmsg.csproj 001_NotebookHardwareControl/garvetra.csproj 002_TalteTec/TalteTec.csproj 004_NotebookHardwareControl/nhcservice.csproj tests/tests.csproj; do
	dotnet build -nologo -v q -clp:ErrorsOnly\;NoSummary "$project"
done
