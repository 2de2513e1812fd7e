/* Stand-in (stubs/win32): drive letters. A path "X:\..." names the folder of the setting WIN32_DRIVE_X. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "win32.h"

char *linux_path(const WCHAR *path)
{
    char *text = utf8_from_wide(path), *rest = text, *out;
    if (!text) { win_error(3); return NULL; }
    if (strncmp(rest, "\\\\?\\", 4) == 0) rest += 4;
    if (isalpha((unsigned char)rest[0]) && rest[1] == ':') {
        char name[] = "WIN32_DRIVE_X";
        const char *root;
        name[12] = (char)toupper((unsigned char)rest[0]);
        root = getenv(name);
        if (!root || !*root) { free(text); win_error(3); return NULL; }
        rest += 2;
        while (*rest == '\\' || *rest == '/') rest++;
        out = malloc(strlen(root) + strlen(rest) + 2);
        sprintf(out, "%s/%s", root, rest);
    } else {
        out = strdup(rest);
    }
    free(text);
    for (char *c = out; *c; c++) if (*c == '\\') *c = '/';
    return out;
}
