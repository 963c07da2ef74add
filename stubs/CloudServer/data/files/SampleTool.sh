#!/bin/sh
# Sample package of the cloud stand-in, installed silently with /bin/sh: it leaves a trace in the
# temp folder and writes the registry key its RegistryKeyExists instruction names (Mono's registry).
echo "SampleTool installed by $0" >> "${TMPDIR:-/tmp}/torritix-installs.log"
csharp -e 'Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Torritix Samples\SampleTool").SetValue("Version", "1.0");'
