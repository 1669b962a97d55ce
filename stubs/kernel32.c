/* Stand-in for Windows' kernel32 SetDllDirectory: takes the UTF-16 path that CharSet.Unicode passes
   and reports success, since the .NET loader here already looks beside the program and on
   LD_LIBRARY_PATH. */
#include <stdint.h>

int SetDllDirectory(const uint16_t *path)
{
    (void)path;
    return 1;
}
