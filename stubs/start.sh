#!/usr/bin/env bash
# Stand-in for a player's machine and the publisher's server: runs the launcher against the
# release server stand-in (stubs/ReleaseServer), with the game stand-in (stubs/Game) published as
# renroTro.exe. The server and the launcher run in a loopback-only network namespace, because a
# launcher whose release fails goes on to MainForm.BakedUrl, a fixed address no run may reach.
#
# stubs/start.sh [--port N] [--key FILE] [--build DIR] [--install DIR] [--release DIR]
#                [--launcher-version V] [--default-voice LANG] [--languages a,b] [-- LAUNCHER ARGS]
#   --key FILE   the server's signing key, made when missing (default stubs/run/server-key.xml);
#                its public half FILE.pub.json is what ../shared/try-build takes
#   --build DIR  a launcher build to lay out, e.g. a try-build copy (default: Launcher.csproj built)
#   --install DIR  the install folder, kept between runs (default stubs/run/install)
#   --release DIR  the folder to publish (default stubs/sample-release)
#   --launcher-version V  also publish the release folder's launcher/ as launcher version V
#   --default-voice, --languages  as ReleaseServer takes them (en and en,de when voices/en.tpa is there)
# Anything after -- goes to Launcher.exe (e.g. --repair). Needs root for the namespace.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
top=$(dirname "$here")
run=$here/run
port=8080 key=$run/server-key.xml build= install=$run/install release=$here/sample-release
lver= voice= langs=
args=("$@")
while [ $# -gt 0 ]; do
    case $1 in
        --port) port=$2 ;;
        --key) key=$(realpath -m "$2") ;;
        --build) build=$(realpath -m "$2") ;;
        --install) install=$(realpath -m "$2") ;;
        --release) release=$(realpath -m "$2") ;;
        --launcher-version) lver=$2 ;;
        --default-voice) voice=$2 ;;
        --languages) langs=$2 ;;
        --) shift; break ;;
        *) sed -n '7,16s/^# \?//p' "$0" >&2; exit 2 ;;
    esac
    shift 2
done
# The sample's voice and text languages, for it and for copies of it.
if [ -f "$release/voices/en.tpa" ]; then voice=${voice:-en} langs=${langs:-en,de}; fi
server=$here/ReleaseServer/bin/Debug/net48/ReleaseServer.exe

case ${START_STAGE:-} in
'')
    # Builds need the package feed, so they run before the namespace is entered.
    dotnet build "$here/ReleaseServer/ReleaseServer.csproj" -nologo -v q
    dotnet build "$here/Game/Game.csproj" -nologo -v q
    [ -n "$build" ] || build=$top/bin/Debug/net48    # built as the server's reference
    mkdir -p "$run" "$install"
    rm -rf "$run/release"
    cp -r "$release" "$run/release"
    cp "$here/Game/bin/Debug/net48/renroTro.exe" "$run/release/files/"
    cp -r "$build"/. "$install"/
    printf '[Release]\nurl=http://127.0.0.1:%s/release.json\n' "$port" > "$install/renroTro.ini"
    exec unshare -n env START_STAGE=net "$0" "${args[@]}"
    ;;
net)
    ip link set lo up
    rm -f "$run/server.log"
    mono "$server" "$run/release" --port "$port" --key "$key" ${lver:+--launcher-version "$lver"} \
        ${voice:+--default-voice "$voice"} ${langs:+--languages "$langs"} > >(tee "$run/server.log") 2>&1 &
    pid=$!
    trap 'kill $pid 2>/dev/null' EXIT
    # The first start makes the key, which takes a while under Mono.
    until grep -q '^ReleaseServer: release' "$run/server.log" 2>/dev/null; do
        kill -0 $pid 2>/dev/null || { echo "start.sh: the release server did not start" >&2; exit 1; }
        sleep 0.5
    done
    if [ -n "${DISPLAY:-}" ]; then START_STAGE=ui "$0" "${args[@]}"
    else xvfb-run -a -s "-screen 0 1024x768x24" env START_STAGE=ui "$0" "${args[@]}"; fi
    ;;
ui)
    cd "$install"
    mono "$install/Launcher.exe" "$@" || true
    # A self-updated launcher starts itself again with --updated; the server stays for it.
    running()
    {
        local f
        for f in /proc/[0-9]*/cmdline; do
            [[ $'\n'$(tr '\0' '\n' < "$f" 2>/dev/null)$'\n' == *$'\n'"$install/Launcher.exe"$'\n'* ]] && return 0
        done
        return 1
    }
    while running; do sleep 1; done
    ;;
esac
