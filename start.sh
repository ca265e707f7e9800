#!/usr/bin/env bash
# Starts the SwarmAdapter in the console with what it needs: the mosquitto broker and the stand-in Omnia/DENM server
# (stubs/OmniaServer, logging to omnia-server.log). Ctrl+C stops the adapter; the broker and the stand-in stay up.
set -e
cd "$(dirname "$0")"
command -v mosquitto >/dev/null || { apt-get update -qq && apt-get install -y -qq mosquitto mosquitto-clients; }
(echo > /dev/tcp/127.0.0.1/1883) 2>/dev/null || mosquitto -d -p 1883
dotnet build BackEnd.sln -v q --nologo
(echo > /dev/tcp/127.0.0.1/5080) 2>/dev/null || nohup dotnet stubs/OmniaServer/bin/Debug/net10.0/OmniaServer.dll > omnia-server.log 2>&1 &
cd Braroro.Elvovia.TC.Omnia.SwarmAdapter
exec dotnet bin/Debug/net10.0/SwarmAdapter.dll --service=false
