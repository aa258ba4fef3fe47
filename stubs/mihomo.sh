#!/bin/sh
# Stand-in for the mihomo v1.19.33 engine (engine/mihomo.exe beside EvriTro.exe); not part of the product.
# The real Windows build can't be had here. SplitEngine and EmbeddedEngine check the engine's SHA-256 before they
# start it, and this file never matches, so EvriTro refuses it and never runs it: Connect ends in the retry state.
echo "mihomo stand-in: the real engine is not on this machine" >&2
exit 1
