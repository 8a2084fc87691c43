#!/bin/bash
# Builds everything and runs each test in a test host of its own. Mono's Windows Forms on X11 keeps one
# caret and one X connection for all threads, and the program opens its windows from several threads
# (the console, the PIN and verify dialogs, message boxes), so now and then the host crashes or hangs
# there; a test whose host crashed, hung or failed is run again, six times at most.
set -u
cd "$(dirname "$0")"
export MONO_IOMAP=all MONO_WINFORMS_XIM_STYLE=disabled
dotnet build Security.sln || exit 1
tests=$(dotnet test Security.sln --no-build --list-tests | sed -n 's/^    \([A-Za-z0-9_.]*\).*/\1/p' | sort -u)
[ -n "$tests" ] || exit 1
failed=0
for test in $tests; do
	for try in 1 2 3 4 5 6; do
		if timeout 300 xvfb-run -a dotnet test Security.sln --no-build --filter "FullyQualifiedName=$test"; then
			break
		fi
		echo "$test: try $try failed"
		[ $try = 6 ] && failed=$((failed + 1))
	done
done
echo "$failed test(s) failed"
[ $failed = 0 ]
