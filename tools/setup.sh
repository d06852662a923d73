#!/bin/bash
# Installs what the program and its tests need, starts MariaDB on 127.0.0.1 and loads the server schema.
set -e
cd "$(dirname "$0")/.."
need=""
for p in mono-complete xvfb xauth mariadb-server libsqlite3-0; do
  dpkg -s $p >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q $need
fi
if ! mariadb -e "select 1" >/dev/null 2>&1; then
  service mariadb start || (mysqld_safe --bind-address=127.0.0.1 >/dev/null 2>&1 &)
  for i in $(seq 1 30); do mariadb -e "select 1" >/dev/null 2>&1 && break; sleep 1; done
fi
DB=${DRARANIA_DB:-DraraNia}
mariadb -e "CREATE DATABASE IF NOT EXISTS \`$DB\`;
  CREATE USER IF NOT EXISTS 'DraraNia'@'127.0.0.1' IDENTIFIED BY 'DraraNia';
  CREATE USER IF NOT EXISTS 'DraraNia'@'localhost' IDENTIFIED BY 'DraraNia';
  GRANT ALL ON \`$DB\`.* TO 'DraraNia'@'127.0.0.1';
  GRANT ALL ON \`$DB\`.* TO 'DraraNia'@'localhost';"
for f in Database/*.sql; do mariadb "$DB" < "$f"; done
# The subscriptions the subscription web service serves (Database/Subscriptions) and the mappings they name.
load() { mariadb "$DB" -e "REPLACE INTO ftDraraNiaSubscriptions (FileType, FileName, FileContent) VALUES ($1, '$2', 0x$(od -An -v -tx1 "$3" | tr -d ' \n'))"; }
load 1 Remote Database/Subscriptions/Remote.xml
load 2 Contacts DraraNia/Configuration/Mappings/Contacts.xml
