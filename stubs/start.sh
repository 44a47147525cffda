#!/usr/bin/env bash
# Stand-in for the shell host's start-up: builds once, then starts the Azure Files stand-in (10003), the
# loader service (5081) and the shell with the DataLoaderBlick (5080), all on 127.0.0.1; waits until
# each answers. Ctrl-C stops all three.   bash stubs/start.sh
set -euo pipefail
cd "$(dirname "$0")"
for project in AzureFileShareService LoaderService Shell; do
    dotnet build "$project/$project.csproj" -c Debug -v q -nologo
done

pids=()
stop() { trap - INT TERM EXIT; kill "${pids[@]}" 2>/dev/null || true; wait 2>/dev/null || true; }
trap stop INT TERM EXIT

# start NAME URL: runs the built dll with its output folder as the working folder, then waits for URL.
start() {
    curl -s -o /dev/null --max-time 2 "$2" && { echo "$2 is already in use" >&2; exit 1; }
    (cd "$1/bin/Debug/net10.0" && exec dotnet "$1.dll" --urls "$2") &
    pids+=($!)
    for _ in $(seq 60); do
        curl -s -o /dev/null --max-time 2 "$2" && { echo "$1 answers on $2"; return; }
        kill -0 "${pids[-1]}" 2>/dev/null || { echo "$1 stopped" >&2; exit 1; }
        sleep 1
    done
    echo "$1 did not answer on $2" >&2; exit 1
}
start AzureFileShareService http://127.0.0.1:10003
start LoaderService http://127.0.0.1:5081
start Shell http://127.0.0.1:5080
echo "Open http://127.0.0.1:5080   (Ctrl-C stops all three)"
wait
