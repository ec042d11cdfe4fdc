#!/bin/sh
# Stand-in for the server setup (setup.bat) that ServerSetupRunner starts: the real one is a host
# program and is not rebuilt here. It only prints what it was given.
if [ -n "$ELO_SETUP_PASSWORD" ]; then password="set"; else password="not set"; fi
echo "server setup stand-in: arguments: $*; ELO_SETUP_PASSWORD $password"
