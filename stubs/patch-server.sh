#!/usr/bin/env bash
# Stand-in for the patch download server, which can't be reached from here: serves a folder of
# static files (the version file and qualelin_GSP_patch_<N>.Zip) on 127.0.0.1 with Python's
# http.server, which answers GET, HEAD with Content-Length, and 404 for a file that isn't there.
# Usage: stubs/patch-server.sh [folder] [port]   (defaults: stubs/channel, 8080)
set -euo pipefail
folder="${1:-$(dirname "$0")/channel}"
exec python3 -m http.server "${2:-8080}" --bind 127.0.0.1 --directory "$folder"
