#!/usr/bin/env bash
# Builds and starts the program with what it needs from stubs/: the services stand-in (OpenAI, Flowise, n8n,
# MCP, SMTP, backend on this machine, data in ./stubs-data) and the Ozeki stand-in's calls folder (./calls,
# or $OZEKI_CALLS_DIR). Stops both on Ctrl+C.
set -e
cd "$(dirname "$0")/.."
dotnet build AI-Phone.slnx -v q -nologo
dotnet stubs/Services/bin/Debug/net10.0/services.dll stubs-data &
services=$!
trap "kill $services" EXIT INT TERM
sleep 2
export OZEKI_CALLS_DIR="${OZEKI_CALLS_DIR:-$PWD/calls}"
dotnet src/bin/Debug/net10.0/AI-Phone.dll
