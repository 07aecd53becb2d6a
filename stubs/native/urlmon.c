/* Stand-in for Windows' urlmon.dll (URL Moniker): the entry point the add-in declares. Session options (the user
   agent) have no browser session to apply to here, so setting one succeeds with S_OK. */
#include <stdint.h>

int32_t UrlMkSetSessionOption(uint32_t option, void *buffer, uint32_t length, uint32_t reserved)
{
    return 0; /* S_OK */
}
