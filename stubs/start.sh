#!/usr/bin/env bash
# Builds the program and the stand-ins, then starts the program with -BUILDMETADATA on a depot
# folder: $DEPOT when set, else a fresh temporary one laid from stubs/depot, with the built wave
# builder and metadata compiler added to changelist 1. It works in $WORKSPACE when set, else in a
# fresh temporary folder. Options given to this script follow its own, and a later value wins.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/audioDataBuilder.slnx" --nologo -v q >&2
if [ -z "$DEPOT" ]; then
	DEPOT=$(mktemp -d)
	cp -r "$root/stubs/depot/." "$DEPOT"
	cp -r "$root/bin/WaveBuilder" "$root/bin/MetadataCompiler" "$DEPOT/1/tools/"
fi
WORKSPACE=${WORKSPACE:-$(mktemp -d)}
# The program reads the project settings before it syncs anything: like a build machine's
# workspace, this one is given the depot's newest revision of them first.
settings=$(ls "$DEPOT"/*/audio/ProjectSettings.xml 2>/dev/null | sort -V | tail -n 1)
if [ -n "$settings" ]; then
	mkdir -p "$WORKSPACE/audio"
	cp "$settings" "$WORKSPACE/audio/"
fi
echo "Depot: $DEPOT" >&2
echo "Workspace: $WORKSPACE" >&2
cd "$WORKSPACE"
exec dotnet "$root/bin/audioDataBuilder/audioDataBuilder.dll" -ASSETSERVER "$DEPOT" -ASSETPROJECT "$WORKSPACE" \
	-ASSETUSERNAME builder -DEPOTROOT //depot/ -PROJECTSETTINGS audio/ProjectSettings.xml -BUILDMETADATA "$@"
