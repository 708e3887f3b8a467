#!/bin/bash
# The project's test command, for a clean checkout on Debian as root: installs and starts the
# loopback mail servers, builds the app and runs the tests against them, then stops the servers.
set -euo pipefail
cd "$(dirname "$0")/.."
export MAILTEST_DIR=${MAILTEST_DIR:-/tmp/dalmemex-mailserver}
bash tests/mailserver/start.sh
trap 'bash tests/mailserver/start.sh stop' EXIT
dotnet build src/DalmeMex.csproj
# The tests trust the throwaway test CA alone, not the machine's certificate store.
env -u SSL_CERT_DIR SSL_CERT_FILE=$MAILTEST_DIR/tls/ca.crt dotnet test tests/DalmeMex.Tests
