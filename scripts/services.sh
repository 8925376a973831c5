#!/usr/bin/env bash
# Installs (when missing) and starts PostgreSQL and RabbitMQ from Debian's packages, on loopback only,
# and creates the database and password that the tests and example/appsettings.json use.
set -euo pipefail
if ! command -v pg_ctlcluster >/dev/null || ! command -v rabbitmq-server >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql rabbitmq-server
fi

pg=$(ls /etc/postgresql | sort -n | tail -n 1)
sed -i "s/^#\?listen_addresses = .*/listen_addresses = 'localhost'/" /etc/postgresql/$pg/main/postgresql.conf
pg_ctlcluster "$pg" main status >/dev/null || pg_ctlcluster "$pg" main start
until su postgres -c "psql -qtAc 'select 1'" >/dev/null 2>&1; do sleep 1; done
su postgres -c "psql -qc \"alter user postgres password 'postgres'\""
su postgres -c "psql -qtAc \"select 1 from pg_database where datname = 'rennevik'\"" | grep -q 1 \
  || su postgres -c "createdb rennevik"

export RABBITMQ_NODENAME=rabbit@localhost RABBITMQ_NODE_IP_ADDRESS=127.0.0.1 ERL_EPMD_ADDRESS=127.0.0.1
export RABBITMQ_SERVER_ADDITIONAL_ERL_ARGS="-kernel inet_dist_use_interface {127,0,0,1}"
rabbitmqctl -q status >/dev/null 2>&1 || rabbitmq-server -detached
# The node registers with epmd a few seconds after -detached returns.
for _ in $(seq 60); do rabbitmqctl -q await_startup --timeout 60 >/dev/null 2>&1 && exit 0; sleep 2; done
echo "rabbitmq did not start" >&2; exit 1
