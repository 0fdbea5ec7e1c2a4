#!/usr/bin/env bash
# Runs a command with the stand-ins up: Xvfb (DISPLAY), the login/game server on 127.0.0.1:443 and
# the Discord socket in a new XDG_RUNTIME_DIR, whose server.log and discord.log keep what they
# print. All three are stopped when the command ends, and its exit code is returned.
set -u
here=$(cd "$(dirname "$0")" && pwd)
export XDG_RUNTIME_DIR=$(mktemp -d); pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait 2>/dev/null; rm -rf "$XDG_RUNTIME_DIR"' EXIT
Xvfb -displayfd 9 -screen 0 1280x800x24 -nolisten tcp 9>"$XDG_RUNTIME_DIR/display" 2>/dev/null & pids+=($!)
python3 -u "$here/server.py" > >(tee "$XDG_RUNTIME_DIR/server.log") 2>&1 & pids+=($!)
python3 -u "$here/discord.py" > >(tee "$XDG_RUNTIME_DIR/discord.log") 2>&1 & pids+=($!)
for i in $(seq 100); do
  [ -s "$XDG_RUNTIME_DIR/display" ] && [ -S "$XDG_RUNTIME_DIR/discord-ipc-0" ] && (echo >/dev/tcp/127.0.0.1/443) 2>/dev/null && break
  sleep 0.1
done
export DISPLAY=:$(cat "$XDG_RUNTIME_DIR/display")
echo "stand-ins up: DISPLAY=$DISPLAY XDG_RUNTIME_DIR=$XDG_RUNTIME_DIR" >&2
"$@"
