#!/bin/sh
# Builds the program and the SQL Server stand-in, starts the stand-in and runs the program as a user does.
cd "$(dirname "$0")/.."
out=tests/out
rm -rf $out
mkdir -p $out
dotnet build src -nologo -v q && dotnet build stubs/SqlServer -nologo -v q || exit 1
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 > $out/server.log &
trap "kill $!" EXIT
tries=0
until grep -q Listening $out/server.log || [ $tries -ge 30 ]; do sleep 1; tries=$((tries + 1)); done
conn="Server=127.0.0.1,14330;User Id=sa;Password=x"
passed=0
failed=0

run()
{
    dotnet src/bin/Debug/net10.0/SqlQuery.dll "$@" > $out/log 2>&1
    rc=$?
}

# Counts the check named $1 by the exit code of the command before it.
check()
{
    if [ $? -eq 0 ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; cat $out/log; fi
}

run "SELECT 1"
[ $rc -eq 1 ] && grep -q "Required option 'c, conn' is missing" $out/log
check "a run without -c"

run -c "$conn" -o $out/a.csv "SELECT 'x,y' AS name, NULL AS note UNION ALL SELECT 'z', 2"
printf 'name,note\r\n"x,y",NULL\r\nz,2\r\n' | cmp $out/a.csv
check "inline SQL to CSV"

echo "CREATE TABLE t (a TEXT, b INT); INSERT INTO t VALUES ('p', NULL), ('q', 1); SELECT * FROM t ORDER BY a;" > $out/s.sql
run -c "$conn" -i $out/s.sql -x -n nil -o $out/s.csv "SELECT 'inline'"
printf 'p,nil\r\nq,1\r\n' | cmp $out/s.csv
check "a script file with -x and -n"

run -c "$conn" "SELECT 1 AS a"
printf 'a\r\n1\r\n' | cmp $out/log
check "no -o, CSV on standard output"

run -c "$conn" -o $out/none.csv "SELECT 1 AS a WHERE 0"
[ $rc -eq 0 ] && [ ! -e $out/none.csv ]
check "no rows, no file"

run -c "$conn" -o $out/none.csv
[ $rc -ne 0 ] && grep -q "Cannot get sql script to execute" $out/log && [ ! -e $out/none.csv ]
check "no SQL given"

# Last, as the stand-in goes on counting after the client gives up. The count ends within SqlClient's
# default of 30 s, so this fails when -t is not passed on.
run -c "$conn" -t 1 -o $out/none.csv "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 50000000) SELECT count(*) FROM n"
[ $rc -ne 0 ] && grep -q "Timeout expired" $out/log
check "-t ends a slow query"

echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
