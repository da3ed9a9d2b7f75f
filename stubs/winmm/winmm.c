/* Stand-in for Windows' winmm.dll (Media Control Interface), used here because Windows isn't.
 * It plays nothing, but keeps a table of open aliases and does the real checks (missing file,
 * duplicate or unknown alias, missing parameter, unknown command or keyword), and writes each
 * accepted command to standard error.
 * Build: gcc -shared -fPIC -O2 -o libwinmm.dll.so winmm.c
 * (.NET probes that name for "winmm.dll").
 * Strings are UTF-16 (2-byte units, NUL-terminated), as .NET's Unicode marshalling passes them. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define MCIERR_UNRECOGNIZED_KEYWORD 259
#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_OUT_OF_MEMORY 264
#define MCIERR_BAD_INTEGER 274
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_OUTOFRANGE 282
#define MCIERR_DUPLICATE_ALIAS 289
#define MCIERR_MISSING_PARAMETER 417

#define MAX_ALIASES 64
#define MAX_TOKENS 32

typedef struct
{
    char *alias;
    char *file;
    int volume;
} Device;

static Device devices[MAX_ALIASES];

/* Converts NUL-terminated UTF-16 to a malloc'd UTF-8 string; lone surrogates become U+FFFD. */
static char *to_utf8(const uint16_t *s)
{
    size_t n = 0, o = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1);
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c <= 0xDFFF)
            c = 0xFFFD;
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800)
        {
            out[o++] = (char)(0xC0 | (c >> 6));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            out[o++] = (char)(0xE0 | (c >> 12));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[o++] = (char)(0xF0 | (c >> 18));
            out[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = 0;
    return out;
}

/* Splits buf in place on whitespace; double quotes group a token and are dropped. */
static int tokenize(char *buf, char **tok)
{
    int count = 0;
    char *r = buf, *w = buf;
    while (*r)
    {
        while (*r && isspace((unsigned char)*r)) r++;
        if (!*r) break;
        if (count == MAX_TOKENS) return -1;
        tok[count++] = w;
        int quoted = 0;
        while (*r && (quoted || !isspace((unsigned char)*r)))
        {
            if (*r == '"') quoted = !quoted;
            else *w++ = *r;
            r++;
        }
        if (*r) r++;
        *w++ = 0;
    }
    return count;
}

static Device *find(const char *alias)
{
    for (int i = 0; i < MAX_ALIASES; i++)
        if (devices[i].alias && strcasecmp(devices[i].alias, alias) == 0) return &devices[i];
    return NULL;
}

static void release(Device *d)
{
    free(d->alias);
    free(d->file);
    memset(d, 0, sizeof *d);
}

/* Reads a decimal integer in 0..max into *v. */
static int integer(const char *s, long max, int *v)
{
    char *end;
    long n = strtol(s, &end, 10);
    if (end == s || *end) return MCIERR_BAD_INTEGER;
    if (n < 0 || n > max) return MCIERR_OUTOFRANGE;
    *v = (int)n;
    return 0;
}

static char *copy(const char *s)
{
    char *c = malloc(strlen(s) + 1);
    return c ? strcpy(c, s) : NULL;
}

static int is(const char *a, const char *b)
{
    return strcasecmp(a, b) == 0;
}

/* Runs one tokenized command; *shown gets the device to describe on success, if any. */
static int run(char **t, int n, Device **shown)
{
    if (n == 0) return MCIERR_UNRECOGNIZED_COMMAND;
    const char *verb = t[0];
    if (is(verb, "open"))
    {
        const char *alias = NULL;
        if (n < 2) return MCIERR_MISSING_PARAMETER;
        for (int i = 2; i < n; i++)
        {
            if ((is(t[i], "type") || is(t[i], "alias")) && i + 1 >= n) return MCIERR_MISSING_PARAMETER;
            if (is(t[i], "type")) i++;
            else if (is(t[i], "alias")) alias = t[++i];
            else return MCIERR_UNRECOGNIZED_KEYWORD;
        }
        if (!alias) return MCIERR_MISSING_PARAMETER;
        FILE *f = fopen(t[1], "rb");
        if (!f) return MCIERR_FILE_NOT_FOUND;
        fclose(f);
        if (find(alias)) return MCIERR_DUPLICATE_ALIAS;
        for (int i = 0; i < MAX_ALIASES; i++)
        {
            if (devices[i].alias) continue;
            devices[i].alias = copy(alias);
            devices[i].file = copy(t[1]);
            devices[i].volume = 1000;
            if (!devices[i].alias || !devices[i].file)
            {
                release(&devices[i]);
                return MCIERR_OUT_OF_MEMORY;
            }
            return 0;
        }
        return MCIERR_OUT_OF_MEMORY;
    }
    if (!is(verb, "setaudio") && !is(verb, "play") && !is(verb, "close"))
        return MCIERR_UNRECOGNIZED_COMMAND;
    if (n < 2) return MCIERR_MISSING_PARAMETER;
    Device *d = find(t[1]);
    if (!d) return MCIERR_INVALID_DEVICE_NAME;
    int volume = -1, position, err;
    for (int i = 2; i < n; i++)
    {
        if (is(verb, "setaudio") && is(t[i], "volume"))
        {
            if (i + 2 >= n || !is(t[i + 1], "to")) return MCIERR_MISSING_PARAMETER;
            if ((err = integer(t[i + 2], 1000, &volume))) return err;
            i += 2;
        }
        else if (is(verb, "play") && is(t[i], "from"))
        {
            if (i + 1 >= n) return MCIERR_MISSING_PARAMETER;
            if ((err = integer(t[++i], 0x7FFFFFFF, &position))) return err;
        }
        else return MCIERR_UNRECOGNIZED_KEYWORD;
    }
    if (is(verb, "setaudio"))
    {
        if (volume < 0) return MCIERR_MISSING_PARAMETER;
        d->volume = volume;
    }
    else if (is(verb, "play")) *shown = d;
    else release(d);
    return 0;
}

int mciSendStringW(const uint16_t *command, uint16_t *ret, unsigned int retLen, void *hwnd)
{
    char *t[MAX_TOKENS];
    Device *shown = NULL;
    (void)hwnd;
    if (ret && retLen > 0) ret[0] = 0;
    if (!command) return MCIERR_UNRECOGNIZED_COMMAND;
    char *text = to_utf8(command), *work = to_utf8(command);
    int err = MCIERR_OUT_OF_MEMORY;
    if (text && work)
    {
        int n = tokenize(work, t);
        err = n < 0 ? MCIERR_UNRECOGNIZED_KEYWORD : run(t, n, &shown);
        if (!err)
        {
            if (shown) fprintf(stderr, "winmm: %s (%s, volume %d)\n", text, shown->file, shown->volume);
            else fprintf(stderr, "winmm: %s\n", text);
            fflush(stderr);
        }
    }
    free(text);
    free(work);
    return err;
}

int mciGetErrorStringW(unsigned int err, uint16_t *buf, unsigned int len)
{
    static const struct { unsigned int code; const char *text; } known[] = {
        { MCIERR_UNRECOGNIZED_KEYWORD, "The driver cannot recognize the specified command parameter." },
        { MCIERR_UNRECOGNIZED_COMMAND, "Unrecognized command." },
        { MCIERR_INVALID_DEVICE_NAME, "The specified device is not open or is not recognized by MCI." },
        { MCIERR_OUT_OF_MEMORY, "There is not enough memory available for this task." },
        { MCIERR_BAD_INTEGER, "The specified integer is invalid for this command." },
        { MCIERR_FILE_NOT_FOUND, "The specified file cannot be found." },
        { MCIERR_OUTOFRANGE, "The specified parameter is out of range for the specified command." },
        { MCIERR_DUPLICATE_ALIAS,
          "The specified alias is already being used in this application. Use a unique alias." },
        { MCIERR_MISSING_PARAMETER, "A required parameter is missing." },
    };
    const char *text = "Unknown MCI error.";
    int found = 0;
    if (!buf || len == 0) return 0;
    for (size_t i = 0; i < sizeof known / sizeof known[0]; i++)
        if (known[i].code == err)
        {
            text = known[i].text;
            found = 1;
        }
    unsigned int i = 0;
    for (; text[i] && i + 1 < len; i++) buf[i] = (uint8_t)text[i];
    buf[i] = 0;
    return found;
}
