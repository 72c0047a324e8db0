# Sourced by the README's commands: builds the COM+ stand-in and points Mono at it and at the example.
here=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
gcc -Wall -shared -fPIC -o "$here/libole32.so" "$here/complus.c" || return 1
export LD_LIBRARY_PATH="$here${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all
export MONO_REGISTRY_PATH="$here/example/registry" COMSVCS_DATA="$here/example/complus.txt"
