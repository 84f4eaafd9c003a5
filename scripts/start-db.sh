#!/usr/bin/env bash
# Starts the MariaDB server that stands in for MySQL Server, on 127.0.0.1 on a port of its own,
# and prints the plug-in's connection string to it. Installs MariaDB and its ODBC driver when
# they are missing. Run it again: a server that already answers is left as it is.
set -euo pipefail
PORT=${PROPERTY_LOADER_DB_PORT:-33306}
DATA=${PROPERTY_LOADER_DB_DATA:-/tmp/property-loader-mariadb}
DB=propertyloader
DBUSER=loader
DBPASS=loader

if [ ! -x /usr/sbin/mariadbd ] || ! odbcinst -q -d -n "MariaDB Unicode" >/dev/null 2>&1; then
    apt-get update -qq >&2
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server odbc-mariadb unixodbc >&2
fi

SOCKET="$DATA/mysqld.sock"
if ! mariadb-admin --socket="$SOCKET" -uroot ping >/dev/null 2>&1; then
    if [ ! -d "$DATA/mysql" ]; then
        mkdir -p "$DATA"
        mariadb-install-db --user=root --datadir="$DATA" --auth-root-authentication-method=socket >"$DATA/install.log" 2>&1
    fi
    # The version string without "MariaDB" makes the ODBC driver name the product MySQL, the
    # product the plug-in knows.
    nohup /usr/sbin/mariadbd --user=root --datadir="$DATA" --socket="$SOCKET" --pid-file="$DATA/mysqld.pid" \
        --port="$PORT" --bind-address=127.0.0.1 --skip-name-resolve --version=2.0.0-MySQL \
        >"$DATA/server.log" 2>&1 &
    for _ in $(seq 1 60); do
        mariadb-admin --socket="$SOCKET" -uroot ping >/dev/null 2>&1 && break
        sleep 1
    done
    mariadb-admin --socket="$SOCKET" -uroot ping >/dev/null
fi

# latin1: the properties table's three VARCHAR(8000) columns fit the row size limit only in a
# one-byte character set.
mariadb --socket="$SOCKET" -uroot <<SQL
CREATE DATABASE IF NOT EXISTS $DB CHARACTER SET latin1;
CREATE USER IF NOT EXISTS '$DBUSER'@'%' IDENTIFIED BY '$DBPASS';
GRANT ALL ON $DB.* TO '$DBUSER'@'%';
SQL

echo "Driver={MariaDB Unicode};Server=127.0.0.1;Port=$PORT;Database=$DB;Uid=$DBUSER;Pwd=$DBPASS;"
