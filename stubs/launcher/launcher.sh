#!/bin/sh
# Stand-in for the game launcher: it records that it ran in launcher-ran.log in its working folder
# (its version folder) and exits 0. A copy whose last line is "exit 1" fails to start.
echo "started $(date -u +%Y-%m-%dT%H:%M:%SZ) in $(pwd)" >> launcher-ran.log
exit 0
