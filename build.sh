#!/usr/bin/env bash
# Installs what the build needs, builds every project and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"

need=(mono-devel xvfb xauth)
if ! dpkg -s "${need[@]}" >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${need[@]}"
fi

# The real PowerShell runs the payloads' install.ps1 behind stubs/powershell/powershell.exe.
[ -x out/tools/pwsh ] || dotnet tool install --tool-path out/tools PowerShell --version 7.6.10

dotnet build LorraVel.slnx
mkdir -p out
gcc -shared -fPIC -O2 -o out/libuser32.so stubs/user32/user32.c

# The tests run under Mono, in an X server of their own, with a HOME of their own: Mono keeps
# the registry under HOME, and the add-in its settings.
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
home=$(mktemp -d)
set +e
HOME=$home LD_LIBRARY_PATH=$PWD/out xvfb-run -a mono "$runner" out/bin/Tests/Tests.dll -noshadow | tee "$home/results.txt"
code=${PIPESTATUS[0]}
set -e
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$home/results.txt" |
    awk '{ print $1 - $3 - $4 " passed, " $3 + $2 " failed" }'
exit "$code"
