#!/bin/bash
# Starts CoreRelay as the installer would have set it up: builds it, lays out the install folders
# under $CORERELAY_RUN (default ./run), copies the settings and the CA wrapper stand-in there, and
# runs it under Mono (inside Xvfb when there is no display).
set -e
cd "$(dirname "$0")"
ROOT="$PWD"
RUN="${CORERELAY_RUN:-$ROOT/run}"
dotnet build Security.sln -nologo -v q
export PROGRAMDATA="$RUN/ProgramData" USERPROFILE="$RUN/User" MONO_IOMAP=all MONO_WINFORMS_XIM_STYLE=disabled
export FILE_MANAGER_LOG="${FILE_MANAGER_LOG:-$RUN/file-manager.log}"
export PATH="$ROOT/stubs/bin:$PATH"
APP="$PROGRAMDATA/ebid/CoreRelay"
mkdir -p "$APP/cache" "$APP/prop" "$APP/wrapper" "$USERPROFILE"
cp prop/* "$APP/prop/"
for dll in stubs/CAWrapper/bin/Debug/net48/EbUsefulEncryptionWrapper.dll; do
	[ -f "$dll" ] && cp "$dll" "$APP/wrapper/"
done
cd src/bin/Debug/net48
if [ -z "$DISPLAY" ]; then
	exec xvfb-run -a mono CoreRelay.exe
fi
exec mono CoreRelay.exe
