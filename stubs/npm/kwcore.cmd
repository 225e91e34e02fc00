#!/bin/sh
# Stand-in for kwcore, the script runtime: runs the given script with Node.js.
exec node "$@"
