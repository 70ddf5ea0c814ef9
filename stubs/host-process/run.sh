#!/usr/bin/env bash
# Stand-in for the deployer's host process, which launches the NEON Deployer window
# and does the installing and is not part of this project. It answers every call
# the window forwards with an ok reply, and starts the window on this folder's files.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
exe="$here/../../src/NeonDeployer/bin/Debug/net48/NeonDeployer.exe"
if [ -n "$1" ]; then ipc="$1"; echo "IPC folder (given): $ipc" >&2
else ipc="$(mktemp -d)"; echo "IPC folder (new): $ipc" >&2; fi
mkdir -p "$ipc"
rm -f "$ipc/closed.txt"

quote() { printf '"%s"' "$(printf '%s' "$1" | sed 's/[\\"]/\\&/g')"; }

(
    while [ ! -e "$ipc/closed.txt" ]; do
        if [ -e "$ipc/call.ready" ]; then
            id="$(cat "$ipc/call.id")"
            method="$(cat "$ipc/call.method")"
            dir="$(cat "$ipc/call.installdir")"
            rm -f "$ipc/call.ready"
            printf '{"kind":"reply","id":%s,"ok":true,"data":{"method":%s,"installDir":%s}}' \
                "$(quote "$id")" "$(quote "$method")" "$(quote "$dir")" > "$ipc/reply.json.tmp"
            mv -f "$ipc/reply.json.tmp" "$ipc/reply.json"
        fi
        sleep 0.1
    done
) &

exec mono "$exe" "$here/app/index.html" "$here/meta.json" "$ipc" "NEON Deployer" 900 600
