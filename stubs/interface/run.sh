#!/bin/sh
# Stand-in for the interface program that a real bundle carries (not part of this project):
# confirms the boot handshake, prints its arguments and exits with the code in its first argument.
printf '%s' "$RALLARIA_BOOT_NONCE" > "$RALLARIA_BOOT_READY"
echo "interface: $*"
exit "${1:-0}"
