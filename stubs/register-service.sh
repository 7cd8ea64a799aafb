#!/bin/sh
# Stand-in for the service registration that the Windows service control manager writes at
# install time (Mono's installutil runs ProjectInstaller but registers nothing): writes
# ImagePath of the service's key into Mono's registry for the exe given.
# Usage: stubs/register-service.sh path/to/UnifiedEntryClientAutoUpdate.exe
exe=$(realpath "$1") || exit 1
csharp -e "Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SYSTEM\CurrentControlSet\Services\UnifiedEntryClientAutoUpdateService\").SetValue(\"ImagePath\", \"\\\"$exe\\\"\");"
