#!/usr/bin/env bash
# Starts MariaDB if it isn't running and creates the user that FruitSync connects as.
set -euo pipefail
mysqladmin ping >/dev/null 2>&1 || service mariadb start
for i in $(seq 60); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
for h in 127.0.0.1 localhost; do
  mysql -e "CREATE USER IF NOT EXISTS 'etterem'@'$h' IDENTIFIED BY 'DB_PASSWORD'; GRANT ALL PRIVILEGES ON *.* TO 'etterem'@'$h'; FLUSH PRIVILEGES;"
done
