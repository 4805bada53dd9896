#!/usr/bin/env bash
# Starts MariaDB on 127.0.0.1 and creates the database and user that Server/config.json names.
set -euo pipefail
service mariadb start || (mysqld_safe --bind-address=127.0.0.1 >/dev/null 2>&1 &)
for _ in $(seq 1 30); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
mysql <<'SQL'
CREATE DATABASE IF NOT EXISTS telrarix CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'telrarix'@'localhost' IDENTIFIED BY 'telrarix';
CREATE USER IF NOT EXISTS 'telrarix'@'127.0.0.1' IDENTIFIED BY 'telrarix';
GRANT ALL ON telrarix.* TO 'telrarix'@'localhost';
GRANT ALL ON telrarix.* TO 'telrarix'@'127.0.0.1';
SQL
