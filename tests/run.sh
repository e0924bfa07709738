#!/bin/bash
# Starts the hosts, builds the tests and runs them under mono.
set -e
cd "$(dirname "$0")/.."
bash stubs/hosts.sh
dotnet build tests/SVNLib.Tests.csproj -nologo -v q
export MONO_IOMAP=all LANG=zh_CN.UTF-8 DOTNET_CLI_UI_LANGUAGE=zh-Hans PATH="/tmp/svnlib-hosts/bin:$PATH"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
set +e
mono "$runner" tests/bin/Debug/net48/SVNLib.Tests.dll -noshadow | tee /tmp/svnlib-tests.log
code=${PIPESTATUS[0]}
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' /tmp/svnlib-tests.log |
  while read total errors failed skipped; do
    echo "tests: $((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
  done
exit $code
