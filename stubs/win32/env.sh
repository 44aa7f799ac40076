# Source this file to run the project on the win32 stand-in: kernel32 preloaded into mono, the other DLLs
# found on LD_LIBRARY_PATH, the session table in $WIN32_STUB_STATE and the sender wtsevent on PATH.
win32_stub_dir=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/build
export WIN32_STUB_STATE=${WIN32_STUB_STATE:-/tmp/win32-stub}
mkdir -p "$WIN32_STUB_STATE"
export LD_LIBRARY_PATH=$win32_stub_dir${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export LD_PRELOAD=$win32_stub_dir/libkernel32.so
export PATH=$win32_stub_dir:$PATH
