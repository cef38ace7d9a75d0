#!/usr/bin/env bash
# Starts the render service stand-in on localhost:3000 and the Rhino host stand-in with the
# plug-in and the sample scene, the plug-in pointed at the local service. Build first (README).
set -eu
cd "$(dirname "$0")/.."
bin=bin/Debug/net48
mono stubs/RenderService/$bin/RenderService.exe &
service=$!
trap 'kill $service 2>/dev/null' EXIT
sleep 1
PSEUDORANDOM_API=local mono stubs/RhinoHost/$bin/RhinoHost.exe src/$bin/PseudorandomForRhino.rhp stubs/RhinoHost/sample.scene
