/*
 * Stand-in for Windows' Kernel32.dll, which Linux has not. It was written from RFPManager's call
 * alone. src/RPE/RPE.csproj builds it with gcc into a file named Kernel32.dll beside RPE.dll, the
 * name the .NET loader on Linux takes for DllImport "Kernel32.dll".
 *
 * One member: GetPrivateProfileString, which reads a value from an INI file.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Cuts blanks from both ends, in place. */
static char *trim(char *s)
{
    while (isspace((unsigned char)*s))
    {
        s++;
    }
    char *end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
    {
        *--end = '\0';
    }
    return s;
}

/* Copies at most size - 1 characters and a NUL; returns the count copied. */
static unsigned copy_out(const char *value, char *out, unsigned size)
{
    if (size == 0)
    {
        return 0;
    }
    size_t n = strlen(value);
    if (n > size - 1)
    {
        n = size - 1;
    }
    memcpy(out, value, n);
    out[n] = '\0';
    return (unsigned)n;
}

/* Finds key in section app of the INI file (names compared without regard to case) and copies its
 * value without surrounding blanks; a missing file, section or key gives lpDefault. */
unsigned GetPrivateProfileString(const char *lpAppName, const char *lpKeyName, const char *lpDefault,
    char *lpReturnedString, unsigned nSize, const char *lpFileName)
{
    FILE *f = fopen(lpFileName, "r");
    char *line = NULL;
    size_t cap = 0;
    int inSection = 0;

    while (f && getline(&line, &cap, f) != -1)
    {
        char *s = trim(line);
        char *end = strchr(s, ']');
        char *eq = strchr(s, '=');
        if (*s == '[' && end)
        {
            *end = '\0';
            inSection = (strcasecmp(trim(s + 1), lpAppName) == 0);
        }
        else if (inSection && eq)
        {
            *eq = '\0';
            if (strcasecmp(trim(s), lpKeyName) == 0)
            {
                unsigned n = copy_out(trim(eq + 1), lpReturnedString, nSize);
                free(line);
                fclose(f);
                return n;
            }
        }
    }
    free(line);
    if (f)
    {
        fclose(f);
    }
    return copy_out(lpDefault ? lpDefault : "", lpReturnedString, nSize);
}
