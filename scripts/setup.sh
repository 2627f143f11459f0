#!/usr/bin/env bash
# Installs what is missing (Debian's Mono, Xvfb, MariaDB), starts MariaDB on 127.0.0.1 and creates
# the database of Config/NorvivexServer.xml with src/schema.sql. Safe to run again.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v xauth >/dev/null || [ ! -x /usr/sbin/mariadbd ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb xauth mariadb-server >/dev/null
fi

if ! mariadb-admin ping >/dev/null 2>&1; then
    service mariadb start >/dev/null
fi

mariadb < src/schema.sql
mariadb -e "CREATE USER IF NOT EXISTS 'vellaza'@'localhost' IDENTIFIED BY 'vellaza';
            CREATE USER IF NOT EXISTS 'vellaza'@'127.0.0.1' IDENTIFIED BY 'vellaza';
            GRANT ALL ON dbo.* TO 'vellaza'@'localhost';
            GRANT ALL ON dbo.* TO 'vellaza'@'127.0.0.1';"
