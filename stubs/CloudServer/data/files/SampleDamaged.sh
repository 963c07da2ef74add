#!/bin/sh
# Sample package whose hash on the server does not match this file: it must never run.
echo "SampleDamaged installed by $0" >> "${TMPDIR:-/tmp}/torritix-installs.log"
