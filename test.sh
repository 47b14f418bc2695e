#!/bin/bash
# Builds and tests: installs the Debian packages the tests need, starts the broker and waits for
# it, then runs the tests (they run the site in-process under Mono).
set -e
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v rabbitmq-server >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete rabbitmq-server
fi
./broker.sh
dotnet test tests/Pulse.Services.Tests
