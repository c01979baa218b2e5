#!/bin/sh
# Stand-in run of the launcher against the stand-in patch server and site API (serve.js).
# Builds the launcher with the stand-in's key, serves WWW on 127.0.0.1:PORT and runs the launcher
# in DIR under Xvfb. Type the page's messages as JSON lines (e.g. {"type":"ready"}); the host's
# messages come back as JSON lines on stdout.
#   stubs/patch-server/run.sh [DIR]   empty or new DIR (default: a new temp folder) = install mode;
#                                     DIR with Neuz.exe or launcher/ = game mode.
#   env: PORT (8080), WWW (stubs/patch-server/www; publish into it with publish.js), LOG (server log)
set -e
here=$(cd "$(dirname "$0")" && pwd)
cd "$here/../.."
PORT=${PORT:-8080} WWW=${WWW:-$here/www} LOG=${LOG:-$here/server.log}
url=http://127.0.0.1:$PORT/
dotnet build src/Homesickness.csproj -c Release -v q -nologo -p:PatchPublicKey="$(node "$here/publish.js" --pubkey)" >&2
[ -f "$WWW/manifest.json" ] || echo "nothing published yet: node $here/publish.js GAME_FILES_DIR $WWW" >&2
mkdir -p "$WWW"
node "$here/serve.js" "$WWW" --port "$PORT" 2>>"$LOG" &
server=$!
trap 'kill $server' EXIT
dir=${1:-$(mktemp -d)}
mkdir -p "$dir"
if [ -e "$dir/Neuz.exe" ] || [ -d "$dir/launcher" ]; then
    mkdir -p "$dir/launcher"
    printf '{"patchUrls":["%s"],"apiUrl":"%snews.json","statusUrl":"%sstatus.json"}\n' "$url" "$url" "$url" > "$dir/launcher/config.json"
fi
[ -f "$dir/Homesickness.exe" ] || cp src/bin/Release/net48/Homesickness.exe "$dir/"
echo "launcher: $dir, server: $url (log: $LOG)" >&2
# The launcher restarts itself (setup copy, install, self-update): Xvfb stays up while any mono
# process of this process group runs.
xvfb-run -a -s "-screen 0 1280x800x24" sh -c \
    'mono "$@"; while pgrep -g 0 mono >/dev/null; do sleep 1; done' sh "$dir/Homesickness.exe" --patch-url "$url"
