#!/usr/bin/env bash
# Builds the client and the server stand-in, runs the client as a user would and checks what it prints.
cd "$(dirname "$0")/.."
for project in src stubs
do
    dotnet build $project -nologo -v q > /dev/null || { echo "build of $project failed"; exit 1; }
done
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

# serve LOG COMMAND...: starts COMMAND in the background, for the exit trap to end, and waits for its first line in LOG
serve()
{
    log=$1
    shift
    "$@" > "$log" &
    started="$started $!"
    for i in $(seq 100)
    do
        [ -s "$log" ] && return
        sleep 0.1
    done
}

logs=$(mktemp -d)
trap 'kill $started 2> /dev/null; rm -rf "$logs"' EXIT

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

serve "$logs/server" stubs/bin/Debug/net10.0/Server 47903 secret
server=$!

client 127.0.0.1 47903 SHUTDOWN secret
said "^Server Response: OK: SHUTDOWN$"
result "SHUTDOWN with the right password is accepted"

client 127.0.0.1 47903 SHUTDOWN wrong
said "^Server Response: ERROR: Bad signature$"
result "SHUTDOWN with a wrong password is refused"

client 127.0.0.1 47903 "MESSAGE:please do not removepass" secret
said "^Server Response: OK: MESSAGE$" && grep -q "^Message: please do not removepass$" "$logs/server"
result "MESSAGE, even one that names removepass, is accepted and its text shows on the server"

client 127.0.0.1 47903 CHANGEPASS:new secret
client 127.0.0.1 47903 LOCK new
said "^Server Response: OK: LOCK$"
result "after CHANGEPASS the new password is accepted"

client 127.0.0.1 47903 REMOVEPASS new
client 127.0.0.1 47903 SLEEP
said "^Server Response: OK: SLEEP$"
result "after REMOVEPASS no password is accepted"

client 127.0.0.1 47903 EXIT
for i in $(seq 50)
do
    kill -0 $server 2> /dev/null || break
    sleep 0.1
done
said "^Server Response: OK: EXIT$" && ! kill -0 $server 2> /dev/null
result "EXIT is answered and the server ends"

echo "$pass passed, $fail failed"
[ $fail -eq 0 ]
