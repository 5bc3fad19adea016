#!/usr/bin/env bash
# Starts the local test servers on 127.0.0.1 with throwaway data under $BRARELOR_DB_DIR
# (default /tmp/brarelor-db): MariaDB on 3306, PostgreSQL 15 on 5432 (ssl on), Firebird 3 on 3050.
# Each gets user brarelor / password brarelor and database brarelor_test (Firebird: a file) loaded
# from tests/db/ once. A server that is already up is left as it is. Starting needs root.
# With arguments, runs them as a command with BRARELOR_{MYSQL,PG,FB}_{HOST,PORT,USER,PASSWORD,DATABASE}
# set, e.g.: bash tests/databases.sh dotnet test BrareLor.sln
set -euo pipefail
schemas=$(cd "$(dirname "$0")/db" && pwd)
dir=${BRARELOR_DB_DIR:-/tmp/brarelor-db}
user=brarelor pass=brarelor db=brarelor_test
fb=$dir/fb/$db.fdb
export PATH=/usr/local/bin:/usr/lib/postgresql/15/bin:$PATH

up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_up() {
    for _ in $(seq 120); do up "$1" && return; sleep 0.5; done
    echo "databases.sh: nothing listens on port $1; see the logs under $dir" >&2
    exit 1
}
as() { local who=$1; shift; (cd / && runuser -u "$who" -- "$@"); }

exec 9<"$0"
flock 9
mkdir -p "$dir"

if ! up 3306; then
    if [ ! -d "$dir/mysql" ]; then
        install -d -o mysql -g mysql "$dir/mysql"
        mariadb-install-db --no-defaults --user=mysql --datadir="$dir/mysql" >"$dir/mysql-init.log"
        new_mysql=1
    fi
    mariadbd --no-defaults --user=mysql --datadir="$dir/mysql" --bind-address=127.0.0.1 --port=3306 \
        --socket="$dir/mysql/mysql.sock" --log-error="$dir/mysql/error.log" </dev/null >/dev/null 2>&1 9>&- &
    wait_up 3306
    if [ -n "${new_mysql:-}" ]; then
        # Anonymous users would shadow brarelor@'%' for local clients, so localhost gets its own user.
        { echo "CREATE DATABASE $db;"
          for host in "'%'" localhost; do
              echo "CREATE USER $user@$host IDENTIFIED BY '$pass'; GRANT ALL ON $db.* TO $user@$host;"
          done
          echo "USE $db;"; cat "$schemas/mariadb.sql"; } | mariadb --no-defaults -S "$dir/mysql/mysql.sock" -u root
    fi
fi

if ! up 5432; then
    # PostgreSQL refuses to run as root, so a plain system user owns its data.
    id -u brarelor >/dev/null 2>&1 || useradd --system --no-create-home --shell /usr/sbin/nologin brarelor
    if [ ! -d "$dir/pg" ]; then
        install -d -o brarelor -m 700 "$dir/pg"
        install -o brarelor -m 600 /dev/null "$dir/pg.pw" && echo "$pass" >"$dir/pg.pw"
        as brarelor initdb -D "$dir/pg" -U "$user" --pwfile="$dir/pg.pw" --auth=scram-sha-256 -E UTF8 \
            --locale=C.UTF-8 >"$dir/pg-init.log"
        rm "$dir/pg.pw"
        install -o brarelor -m 644 /etc/ssl/certs/ssl-cert-snakeoil.pem "$dir/pg/server.crt"
        install -o brarelor -m 600 /etc/ssl/private/ssl-cert-snakeoil.key "$dir/pg/server.key"
        printf "%s\n" "listen_addresses = '127.0.0.1'" "port = 5432" "ssl = on" \
            "unix_socket_directories = '$dir/pg'" >>"$dir/pg/postgresql.conf"
        new_pg=1
    fi
    as brarelor pg_ctl -D "$dir/pg" -l "$dir/pg/server.log" -w start >/dev/null 9>&-
    if [ -n "${new_pg:-}" ]; then
        export PGPASSWORD=$pass
        psql -qX -v ON_ERROR_STOP=1 -h 127.0.0.1 -U "$user" -d postgres -c "CREATE DATABASE $db"
        psql -qX -v ON_ERROR_STOP=1 -h 127.0.0.1 -U "$user" -d "$db" -f "$schemas/postgresql.sql"
    fi
fi

if ! up 3050 || [ ! -f "$fb" ]; then
    # The packaged server uses the system security database; the user and the database file are
    # made through embedded access, which needs the server stopped and no SYSDBA password.
    /etc/init.d/firebird3.0 stop >/dev/null
    if [ ! -f "$fb" ]; then
        install -d -o firebird -g firebird "$dir/fb"
        echo "CREATE OR ALTER USER $user PASSWORD '$pass';" |
            as firebird isql-fb -q -b -user SYSDBA /var/lib/firebird/3.0/system/security3.fdb
        { echo "CREATE DATABASE '$fb' DEFAULT CHARACTER SET UTF8;"; cat "$schemas/firebird.sql"; } |
            as firebird isql-fb -q -b -user "$user"
    fi
    /etc/init.d/firebird3.0 start >/dev/null 9>&-
    wait_up 3050
fi

flock -u 9
exec 9>&-

for server in MYSQL:3306:$db PG:5432:$db FB:3050:$fb; do
    IFS=: read -r name port database <<<"$server"
    export "BRARELOR_${name}_HOST=127.0.0.1" "BRARELOR_${name}_PORT=$port" "BRARELOR_${name}_USER=$user" \
        "BRARELOR_${name}_PASSWORD=$pass" "BRARELOR_${name}_DATABASE=$database"
done
[ $# -eq 0 ] || MONO_IOMAP=all exec "$@"
