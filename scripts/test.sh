#!/usr/bin/env bash
# Builds and runs every test from a clean checkout, starting PostgreSQL and RabbitMQ when they are not running.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/services.sh
log=$(mktemp)
status=0
dotnet test valdaRia.sln -v q --logger "console;verbosity=normal" 2>&1 | tee "$log" || status=$?
passed=$(grep -oP '^\s+Passed:\s+\K\d+' "$log" | tail -1 || true)
failed=$(grep -oP '^\s+Failed:\s+\K\d+' "$log" | tail -1 || true)
echo "${passed:-0} passed, ${failed:-0} failed"
exit $status
