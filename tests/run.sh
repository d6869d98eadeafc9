#!/bin/bash
# Builds the library and runs every test project, starting on 127.0.0.1 the services the tests
# use (redis-server, moto_server for DynamoDB and SQS, PostgreSQL) and stopping what it started.
# Run from anywhere: bash tests/run.sh
set -euo pipefail
cd "$(dirname "$0")/.."
started=()
started_pg=0
cleanup() {
    for pid in "${started[@]}"; do kill "$pid" 2>/dev/null || true; done
    [ $started_pg = 1 ] && pg_ctlcluster 15 main stop || true
}
trap cleanup EXIT
wait_port() { for _ in $(seq 60); do (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.5; done; echo "port $1 did not open" >&2; return 1; }

# Redis on 6379
if ! (echo > /dev/tcp/127.0.0.1/6379) 2>/dev/null; then
    redis-server --bind 127.0.0.1 --port 6379 --save "" --appendonly no > /dev/null & started+=($!)
    wait_port 6379
fi

# moto (DynamoDB and SQS) on 80; the SQS client builds http://sqs.{Region}.amazonaws.com
export AWS_ACCESS_KEY_ID=testing AWS_SECRET_ACCESS_KEY=testing AWS_DEFAULT_REGION=us-east-1
grep -q "sqs.us-east-1.amazonaws.com" /etc/hosts || echo "127.0.0.1 sqs.us-east-1.amazonaws.com" >> /etc/hosts
if ! (echo > /dev/tcp/127.0.0.1/80) 2>/dev/null; then
    moto_server -H 127.0.0.1 -p 80 > /dev/null 2>&1 & started+=($!)
    wait_port 80
fi
for table in schema/dynamodb/*.json; do
    aws dynamodb create-table --endpoint-url http://127.0.0.1:80 --cli-input-json "file://$table" > /dev/null 2>&1 || true
done

# PostgreSQL with a role and database for the message queue
if ! (echo > /dev/tcp/127.0.0.1/5432) 2>/dev/null; then
    pg_ctlcluster 15 main start; started_pg=1
    wait_port 5432
fi
su postgres -c "psql -q -c \"CREATE ROLE webstorage LOGIN PASSWORD 'webstorage'\"" 2>/dev/null || true
su postgres -c "createdb -O webstorage webstorage" 2>/dev/null || true
PGPASSWORD=webstorage psql -q -h 127.0.0.1 -U webstorage -d webstorage -f schema/postgresql.sql > /dev/null
export WEBSTORAGE_POSTGRES="Host=127.0.0.1;Username=webstorage;Password=webstorage;Database=webstorage"

dotnet build src/WebStorage.csproj -nologo -v q

status=0
log=$(mktemp)
for project in tests/*/*.csproj; do
    dotnet test "$project" -nologo -v q 2>&1 | grep -v "warning " | tee -a "$log" || status=1
done
count() { grep -o "$1: *[0-9]*" "$log" | awk '{s+=$2} END{print s+0}'; }
echo "$(count Passed) passed, $(count Failed) failed"
rm -f "$log"
exit $status
