/* Stand-in for kernel32.dll's GetPrivateProfileString, which Config and RemoteConfig
   call to read INI files and which Mono can't load off Windows. Built as libkernel32.so. */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

static int copy_out(const char *value, char *ret, int size)
{
    int len = (int)strlen(value);
    if (size <= 0) return 0;
    if (len > size - 1) len = size - 1;
    memcpy(ret, value, len);
    ret[len] = '\0';
    return len;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *filePath)
{
    char path[4096], line[4096], *s, *eq;
    int inSection = 0;
    FILE *f;

    if (def == NULL) def = "";
    snprintf(path, sizeof path, "%s", filePath);
    for (s = path; *s; s++)
        if (*s == '\\') *s = '/';
    f = fopen(path, "r");
    if (f == NULL) return copy_out(def, ret, size);
    while (fgets(line, sizeof line, f) != NULL) {
        s = trim(line);
        if (*s == '[') {
            eq = strchr(s, ']');
            if (eq != NULL) *eq = '\0';
            inSection = strcasecmp(trim(s + 1), section) == 0;
        } else if (inSection && (eq = strchr(s, '=')) != NULL) {
            *eq = '\0';
            if (strcasecmp(trim(s), key) == 0) {
                fclose(f);
                return copy_out(trim(eq + 1), ret, size);
            }
        }
    }
    fclose(f);
    return copy_out(def, ret, size);
}
