#!/usr/bin/env bash
# Starts the upload handler replacement on this machine and the example host on the given files.
#   example/run.sh <file> [<file> ...]     (PORT, default 8080; UPLOAD_DIR, default ./uploads)
set -euo pipefail
here=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
port=${PORT:-8080}
uploads=${UPLOAD_DIR:-$PWD/uploads}
# Mono reads "/FileUpload.ashx" as an absolute file path unless this is set when the process starts.
export MONO_URI_DOTNETRELATIVEORABSOLUTE=true
dotnet build "$here/example" -v q -nologo >/dev/null
dotnet build "$here/stubs/UploadHandler" -v q -nologo >/dev/null
log=$(mktemp)
mono "$here/stubs/UploadHandler/bin/Debug/net48/UploadHandler.exe" "$port" "$uploads" >"$log" 2>&1 &
handler=$!
trap 'kill $handler 2>/dev/null; rm -f "$log"' EXIT
for _ in $(seq 50); do grep -q '^Listening' "$log" && break; kill -0 $handler 2>/dev/null || { cat "$log"; exit 1; }; sleep 0.2; done
cat "$log"
mono "$here/example/bin/Debug/net48/Example.exe" "http://127.0.0.1:$port/" "$@"
