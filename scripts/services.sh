#!/usr/bin/env bash
# Starts PostgreSQL (cluster 15 main) and RabbitMQ when they are not running, and waits for both.
set -euo pipefail
if ! pg_lsclusters -h | grep -q ' online'; then pg_ctlcluster 15 main start; fi
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres';\"" >/dev/null
if ! rabbitmqctl -q status >/dev/null 2>&1; then rabbitmq-server -detached; fi
for i in $(seq 1 60); do rabbitmqctl -q await_startup >/dev/null 2>&1 && break; sleep 1; done
