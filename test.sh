#!/bin/sh
# Sets up the host, builds everything and runs the tests inside the device sandbox.
set -e
cd "$(dirname "$0")"
./setup.sh
dotnet build Robotics.slnx
stubs/run dotnet test tests/Tests.csproj
