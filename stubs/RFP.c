/*
 * Stand-in for the vendor's native library RFP.dll, which can't be had here. It is not the
 * vendor's code or file format: it was written from RFPManager's calls alone. src/RPE/RPE.csproj
 * builds it with gcc as libRFP.so (the name the .NET loader on Linux takes for DllImport "RFP")
 * and copies it as RFP.dll (the name RFPManager.CheckDLL looks for).
 *
 * RFPHex_Encrypt reads an Intel HEX or Motorola S-record text file and writes INI-style text:
 *   [File]
 *   Name=<the input's file name, read back by RFPManager.GetBaseFileName_RPE>
 *   Check=<password check value>
 *   Sum=<hash of the original bytes>
 *   Data=<the original bytes, XORed with a keystream drawn from the password, in hex>
 * RFPHex_Decrypt checks the password and writes the original bytes back.
 * Return codes are the values of RFPManager.ErrorCode; flag 0x200 (Overwrite) allows replacing
 * an existing output.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define RFP_OK 0u
#define RFP_OUTOFMEMORY 0xEE000001u
#define RFP_FILE_NOT_FOUND 0xE3000002u
#define RFP_CANNOT_OPEN 0xE3000004u
#define RFP_FILE_ALREADY_EXISTS 0xE3000005u
#define RFP_CANNOT_SAVE 0xE3000006u
#define RFP_UNSUPPORTED_FILE 0xE3000007u
#define RFP_BAD_FILE 0xE3000008u
#define RFP_INVALID_PASSWORD 0xE3000009u

#define RFP_FLAG_OVERWRITE 0x200u

static const char hex_digits[] = "0123456789abcdef";

/* FNV-1a, 64 bits, over a prefix and then the data */
static uint64_t hash(const char *prefix, const void *data, size_t size)
{
    uint64_t h = 0xcbf29ce484222325ULL;
    for (const char *p = prefix; *p; p++)
    {
        h = (h ^ (unsigned char)*p) * 0x100000001b3ULL;
    }
    for (const unsigned char *p = data; size--; p++)
    {
        h = (h ^ *p) * 0x100000001b3ULL;
    }
    return h;
}

/* XORs the data with an xorshift64* keystream seeded by the password; applying it twice undoes it. */
static void apply_keystream(unsigned char *data, size_t size, const char *password)
{
    uint64_t s = hash("key:", password, strlen(password)) | 1;
    for (size_t i = 0; i < size; i++)
    {
        s ^= s >> 12;
        s ^= s << 25;
        s ^= s >> 27;
        data[i] ^= (unsigned char)((s * 0x2545F4914F6CDD1DULL) >> 56);
    }
}

static int hex_value(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

/* Reads a whole file into a NUL-terminated buffer. */
static unsigned read_file(const char *name, char **data, size_t *size)
{
    FILE *f = fopen(name, "rb");
    if (!f)
    {
        return (errno == ENOENT) ? RFP_FILE_NOT_FOUND : RFP_CANNOT_OPEN;
    }

    size_t cap = 4096, n = 0, got;
    char *buf = malloc(cap + 1);
    while (buf && (got = fread(buf + n, 1, cap - n, f)) > 0)
    {
        n += got;
        if (n == cap)
        {
            char *bigger = realloc(buf, 2 * cap + 1);
            if (!bigger)
            {
                free(buf);
            }
            buf = bigger;
            cap *= 2;
        }
    }
    int failed = ferror(f);
    fclose(f);
    if (!buf)
    {
        return RFP_OUTOFMEMORY;
    }
    if (failed)
    {
        free(buf);
        return RFP_CANNOT_OPEN;
    }
    buf[n] = '\0';
    *data = buf;
    *size = n;
    return RFP_OK;
}

static unsigned write_file(const char *name, const char *data, size_t size, unsigned flag)
{
    if (!(flag & RFP_FLAG_OVERWRITE) && access(name, F_OK) == 0)
    {
        return RFP_FILE_ALREADY_EXISTS;
    }
    FILE *f = fopen(name, "wb");
    if (!f)
    {
        return RFP_CANNOT_SAVE;
    }
    int ok = (fwrite(data, 1, size, f) == size);
    ok = (fclose(f) == 0) && ok;
    return ok ? RFP_OK : RFP_CANNOT_SAVE;
}

/* True when every non-empty line is an Intel HEX (":...") or S-record ("S<digit>...") record of
 * whole hex bytes, and there is at least one. */
static int is_hex_text(const char *text, size_t size)
{
    int records = 0;
    if (strlen(text) != size)
    {
        return 0;
    }
    for (const char *line = text; *line; )
    {
        size_t len = strcspn(line, "\r\n");
        const char *next = line + len + strspn(line + len, "\r\n");
        while (len > 0 && (line[len - 1] == ' ' || line[len - 1] == '\t'))
        {
            len--;
        }
        if (len > 0)
        {
            size_t start = (line[0] == ':') ? 1 : (line[0] == 'S' && len > 1 && line[1] >= '0' && line[1] <= '9') ? 2 : 0;
            if (start == 0 || len == start || (len - start) % 2 != 0)
            {
                return 0;
            }
            for (size_t i = start; i < len; i++)
            {
                if (hex_value(line[i]) < 0)
                {
                    return 0;
                }
            }
            records++;
        }
        line = next;
    }
    return records > 0;
}

/* The value of a "key=" line of the text, up to the line's end, or NULL. */
static const char *find_value(const char *text, const char *key, size_t *len)
{
    size_t klen = strlen(key);
    for (const char *line = text; line; line = strchr(line, '\n'))
    {
        line += (*line == '\n');
        if (strncmp(line, key, klen) == 0 && line[klen] == '=')
        {
            *len = strcspn(line + klen + 1, "\r\n");
            return line + klen + 1;
        }
    }
    return NULL;
}

/* Reads 16 hex digits; -1 when the value is not that. */
static int parse_u64(const char *value, size_t len, uint64_t *result)
{
    *result = 0;
    for (size_t i = 0; i < len; i++)
    {
        int d = hex_value(value[i]);
        if (d < 0)
        {
            return -1;
        }
        *result = (*result << 4) | (uint64_t)d;
    }
    return (len == 16) ? 0 : -1;
}

unsigned RFPHex_Encrypt(const char *filename, const char *outname, const char *password, unsigned flag)
{
    char *data;
    size_t size;
    unsigned err = read_file(filename, &data, &size);
    if (err != RFP_OK)
    {
        return err;
    }
    if (!is_hex_text(data, size))
    {
        free(data);
        return RFP_UNSUPPORTED_FILE;
    }

    const char *name = strrchr(filename, '/') ? strrchr(filename, '/') + 1 : filename;
    uint64_t sum = hash("", data, size);
    apply_keystream((unsigned char *)data, size, password);

    size_t cap = strlen(name) + 2 * size + 128;
    char *out = malloc(cap);
    if (!out)
    {
        free(data);
        return RFP_OUTOFMEMORY;
    }
    size_t n = (size_t)snprintf(out, cap, "[File]\nName=%s\nCheck=%016llx\nSum=%016llx\nData=", name,
        (unsigned long long)hash("check:", password, strlen(password)), (unsigned long long)sum);
    for (size_t i = 0; i < size; i++)
    {
        out[n++] = hex_digits[(unsigned char)data[i] >> 4];
        out[n++] = hex_digits[(unsigned char)data[i] & 15];
    }
    out[n++] = '\n';

    err = write_file(outname, out, n, flag);
    free(out);
    free(data);
    return err;
}

unsigned RFPHex_Decrypt(const char *filename, const char *outname, const char *password, unsigned flag)
{
    char *text;
    size_t size;
    unsigned err = read_file(filename, &text, &size);
    if (err != RFP_OK)
    {
        return err;
    }

    size_t checkLen, sumLen, dataLen, nameLen;
    const char *check = find_value(text, "Check", &checkLen);
    const char *sum = find_value(text, "Sum", &sumLen);
    const char *hex = find_value(text, "Data", &dataLen);
    uint64_t checkValue, sumValue;
    if (strncmp(text, "[File]\n", 7) != 0 || !find_value(text, "Name", &nameLen) || !check || !sum || !hex)
    {
        err = RFP_UNSUPPORTED_FILE;
    }
    else if (parse_u64(check, checkLen, &checkValue) != 0 || parse_u64(sum, sumLen, &sumValue) != 0 || dataLen % 2 != 0)
    {
        err = RFP_BAD_FILE;
    }
    else if (checkValue != hash("check:", password, strlen(password)))
    {
        err = RFP_INVALID_PASSWORD;
    }
    else
    {
        /* Decoded in place: each byte is written behind the two digits it came from */
        unsigned char *data = (unsigned char *)text;
        size_t n = dataLen / 2;
        for (size_t i = 0; i < n && err == RFP_OK; i++)
        {
            int hi = hex_value(hex[2 * i]), lo = hex_value(hex[2 * i + 1]);
            err = (hi < 0 || lo < 0) ? RFP_BAD_FILE : RFP_OK;
            data[i] = (unsigned char)((hi << 4) | lo);
        }
        if (err == RFP_OK)
        {
            apply_keystream(data, n, password);
            err = (hash("", data, n) == sumValue) ? write_file(outname, (const char *)data, n, flag) : RFP_BAD_FILE;
        }
    }
    free(text);
    return err;
}
