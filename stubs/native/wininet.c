/* Stand-in for Windows' wininet.dll (WinINet): the entry point the add-in declares. There is no WinINet session
   here, so setting an option (such as ending the browser session) has nothing to do and succeeds. BOOL is 32-bit. */
#include <stdint.h>

int32_t InternetSetOption(void *internet, uint32_t option, void *buffer, uint32_t length)
{
    return 1;
}
