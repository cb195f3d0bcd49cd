#!/usr/bin/env bash
# Builds the launcher, builds the client stand-in into the launcher output's clients/2010/ and
# writes its build.json, builds the kernel32 stand-in and a Mono config that maps the job-object
# functions to it, starts the stand-in website on 127.0.0.1:5080 when nothing answers there, and
# runs the launcher under Mono with the given arguments. `bash start.sh --build` only builds.
set -euo pipefail
cd "$(dirname "$0")"
out=src/bin/Debug/net48
dotnet build -nologo -v q src/ReBlocksLauncher.csproj
dotnet build -nologo -v q stubs/client -o "$out/clients/2010"
printf '{"era": "2010", "sha256": "%s"}\n' "$(sha256sum "$out/clients/2010/RobloxApp.exe" | cut -d' ' -f1)" \
    > "$out/clients/2010/build.json"
mkdir -p stubs/kernel32/bin
gcc -shared -fPIC -o stubs/kernel32/bin/libkernel32.so stubs/kernel32/kernel32.c
entries=""
for name in CreateJobObjectW SetInformationJobObject AssignProcessToJobObject; do
    entries+="<dllentry dll=\"$PWD/stubs/kernel32/bin/libkernel32.so\" name=\"$name\" target=\"$name\"/>"
done
sed "s|<dllmap dll=\"i:kernel32.dll\">|&$entries|" /etc/mono/config > stubs/kernel32/bin/mono-config
dotnet build -nologo -v q stubs/website
[ "${1-}" = --build ] && exit 0

if ! curl -s -o /dev/null http://127.0.0.1:5080/; then
    nohup dotnet stubs/website/bin/Debug/net10.0/website.dll --urls http://127.0.0.1:5080 > website.log 2>&1 &
    echo "Stand-in website started on http://127.0.0.1:5080 (log: website.log); stop it with: kill $!"
    for _ in $(seq 50); do curl -s -o /dev/null http://127.0.0.1:5080/ && break; sleep 0.2; done
fi
export MONO_CONFIG=$PWD/stubs/kernel32/bin/mono-config
if [ -n "${DISPLAY-}" ]; then
    exec mono "$out/ReBlocksLauncher.exe" "$@"
else
    exec xvfb-run -a mono "$out/ReBlocksLauncher.exe" "$@"
fi
