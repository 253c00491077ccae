#!/usr/bin/env bash
# Builds the client, runs it as a user would and checks what it prints.
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q > /dev/null || { echo "build failed"; exit 1; }
pass=0
fail=0

# client ARGS...: runs the built client and keeps what it prints in $out
client()
{
    out=$(src/bin/Debug/net10.0/Client "$@" 2>&1)
}

# said PATTERN: whether a line the client printed matches PATTERN
said()
{
    grep -q -- "$1" <<< "$out"
}

# result NAME: counts the test by the status of the check before it
result()
{
    if [ $? -eq 0 ]
    then
        pass=$((pass + 1))
        echo "pass: $1"
    else
        fail=$((fail + 1))
        echo "FAIL: $1"
        echo "$out"
    fi
}

# serve LOG COMMAND...: starts COMMAND in the background and waits for its first line in LOG
serve()
{
    log=$1
    shift
    "$@" > "$log" &
    for i in $(seq 100)
    do
        [ -s "$log" ] && return
        sleep 0.1
    done
}

logs=$(mktemp -d)
trap 'rm -rf "$logs"' EXIT

client
said "^Command list: SHUTDOWN, RESTART, LOCK, SLEEP, HIBERNATE, LOGOFF, EXIT, REMOVEPASS, CHANGEPASS:newpassword, MESSAGE:messagetosend$"
result "no arguments print the usage"

client 127.0.0.1 47901 LOCK
said "^Error: "
result "nothing listening ends in an error after the timeout"

serve "$logs/responder" python3 -c 'import socket
s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
s.bind(("127.0.0.1", 47902))
print("ready", flush=True)
s.sendto(b"BUSY", s.recvfrom(100)[1])'
client 127.0.0.1 47902 LOCK
said "^Token grab failure: BUSY$"
result "a reply that is no token is a token grab failure"

echo "$pass passed, $fail failed"
[ $fail -eq 0 ]
