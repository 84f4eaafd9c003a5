#!/bin/sh
# Stand-in for the host's database viewer (DatabaseView.exe), a host program that is not to be
# had. It shows nothing: it records the command line it was started with, one argument a line, in
# DatabaseView.record beside itself.
record="$(dirname "$0")/DatabaseView.record"
printf '%s\n' "$@" > "$record.tmp" && mv "$record.tmp" "$record"
