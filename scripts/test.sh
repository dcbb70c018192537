#!/usr/bin/env bash
# Builds and runs every test from a clean checkout, starting PostgreSQL and RabbitMQ when they are not running.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/services.sh
dotnet test valdaRia.sln -v q --logger "console;verbosity=normal" 2>&1 | tee /tmp/valdaRia-test.log
