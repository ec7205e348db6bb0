#!/usr/bin/env bash
# 本体プログラムの SQL Server のスタンドイン：MariaDB を sql-mode=MSSQL で 127.0.0.1 に起動し
# (動いていれば起動しない)、schema.sql を読み込む(データベース dbo を作り直す)。
# NO_BACKSLASH_ESCAPES：SQL Server と同じく、文字列の中の \ はただの文字。
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
data=${MM_DB_DATA:-/tmp/mm50-mariadb}
sock=$data/mysqld.sock
PATH=$PATH:/usr/sbin

if ! mariadb-admin --socket="$sock" -u root ping >/dev/null 2>&1; then
    if [ ! -d "$data/mysql" ]; then
        mariadb-install-db --no-defaults --datadir="$data" --user=root \
            --auth-root-authentication-method=normal >"$data.install.log" 2>&1
    fi
    nohup mariadbd --no-defaults --datadir="$data" --socket="$sock" --pid-file="$data/mysqld.pid" \
        --bind-address=127.0.0.1 --port=3306 --user=root --sql-mode=MSSQL,NO_BACKSLASH_ESCAPES \
        --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci \
        --log-error="$data/error.log" >/dev/null 2>&1 &
    for _ in $(seq 60); do
        mariadb-admin --socket="$sock" -u root ping >/dev/null 2>&1 && break
        sleep 0.5
    done
fi

mariadb --socket="$sock" -u root --default-character-set=utf8mb4 <"$here/schema.sql"
