/* Stand-in for Windows' winhttp.dll (WinHTTP): the entry points the add-in declares, answering as Windows does
   for a user without Internet Explorer proxy settings. Strings are UTF-16; BOOL and DWORD are 32-bit. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

typedef struct { BOOL fAutoDetect; WCHAR *lpszAutoConfigUrl, *lpszProxy, *lpszProxyBypass; } WINHTTP_CURRENT_USER_IE_PROXY_CONFIG;
typedef struct { DWORD dwFlags, dwAutoDetectFlags; const WCHAR *lpszAutoConfigUrl; void *lpvReserved; DWORD dwReserved; BOOL fAutoLogonIfChallenged; } WINHTTP_AUTOPROXY_OPTIONS;
typedef struct { DWORD dwAccessType; WCHAR *lpszProxy, *lpszProxyBypass; } WINHTTP_PROXY_INFO;

/* No IE proxy configuration: FALSE, nothing to free. */
BOOL WinHttpGetIEProxyConfigForCurrentUser(WINHTTP_CURRENT_USER_IE_PROXY_CONFIG *config)
{
    if (config) memset(config, 0, sizeof *config);
    return 0;
}

/* A session handle (nothing is connected through it). */
void *WinHttpOpen(const WCHAR *agent, DWORD accessType, const WCHAR *proxy, const WCHAR *bypass, DWORD flags)
{
    return calloc(1, 1);
}

BOOL WinHttpCloseHandle(void *handle)
{
    if (!handle) return 0;
    free(handle);
    return 1;
}

/* No proxy script to run: FALSE, an empty answer. */
BOOL WinHttpGetProxyForUrl(void *session, const WCHAR *url, WINHTTP_AUTOPROXY_OPTIONS *options, WINHTTP_PROXY_INFO *info)
{
    if (info) memset(info, 0, sizeof *info);
    return 0;
}
