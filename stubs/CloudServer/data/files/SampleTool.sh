#!/bin/sh
# Sample package of the cloud stand-in: its silent install leaves a trace in /tmp.
echo "SampleTool installed $(date)" >> /tmp/torritix-sampletool.log
