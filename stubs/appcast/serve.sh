#!/bin/sh
# Stand-in for the appcast host of the update service (part 002): a static file server on
# 127.0.0.1 serving www/ (the appcast and an installer package). Port: first argument, default 8642.
cd "$(dirname "$0")/www" && exec python3 -m http.server --bind 127.0.0.1 "${1:-8642}"
