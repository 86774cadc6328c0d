#!/bin/sh
# Readies this machine, builds, and starts HermesServer's console (type sim, stop or exit) with the
# test host stand-in, stubs/HermesClient, running beside it as test-host-1.example.
set -e
cd "$(dirname "$0")"
./prepare.sh
dotnet build HermesServer.slnx
dotnet stubs/HermesClient/bin/Debug/net10.0/HermesClient.dll test-host-1.example 20491 20492 src/bin/Debug/net10.0/assemblies > /dev/null &
trap "kill $!" EXIT
dotnet src/bin/Debug/net10.0/HermesServer.dll
