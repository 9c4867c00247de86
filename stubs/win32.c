/* Stand-in for the three Windows API functions that DisplaySettings.exe calls, which Linux lacks:
   user32.dll SetProcessDPIAware and kernel32.dll GetPrivateProfileString and
   WritePrivateProfileString. Built with gcc as libuser32.so and libkernel32.so beside
   DisplaySettings.exe: Mono finds libuser32.so there by itself, and libkernel32.so through the
   dllmap in DisplaySettings.exe.config. The declarations say CharSet.Unicode, so strings
   come and go as UTF-16; the INI files are kept as UTF-8 text. Section and key names match without
   regard to case, as on Windows. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

int SetProcessDPIAware(void) { return 1; }

/* Converts length bytes of in between encodings into a new buffer ended by zeros; *size gets its
   length in bytes. */
static char *convert(const char *to, const char *from, const char *in, size_t length, size_t *size)
{
    size_t room = length * 2 + 4, left = room - 4;
    char *out = calloc(room, 1), *next = out, *source = (char *)in;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &source, &length, &next, &left);
    iconv_close(cd);
    if (size) *size = (size_t)(next - out);
    return out;
}

static char *utf8(const uint16_t *text)
{
    size_t n = 0;
    while (text[n]) n++;
    return convert("UTF-8", "UTF-16LE", (const char *)text, n * 2, NULL);
}

/* An INI file as lines, each without its line break. */
typedef struct { char *data; char **lines; long count; } ini;

static ini load(const char *path)
{
    ini file = { NULL, NULL, 0 };
    FILE *in = fopen(path, "rb");
    size_t size = 0, read;
    file.data = malloc(1);
    if (in) {
        char chunk[4096];
        while ((read = fread(chunk, 1, sizeof chunk, in)) > 0) { file.data = realloc(file.data, size + read + 1); memcpy(file.data + size, chunk, read); size += read; }
        fclose(in);
    }
    file.data[size] = 0;
    file.lines = malloc((size + 1) * sizeof(char *));
    for (char *line = file.data; *line; ) {
        char *end = strchr(line, '\n');
        file.lines[file.count++] = line;
        if (!end) break;
        *end = 0;
        line = end + 1;
    }
    return file;
}

static char *skip_spaces(char *text) { return text + strspn(text, " \t\r"); }

/* The value that line gives key, less the spaces around it, or NULL when it sets another key. */
static char *value_of(char *line, const char *key)
{
    size_t n = strlen(key);
    line = skip_spaces(line);
    if (strncasecmp(line, key, n) != 0) return NULL;
    line = skip_spaces(line + n);
    if (*line != '=') return NULL;
    line = skip_spaces(line + 1);
    char *end = line + strlen(line);
    while (end > line && strchr(" \t\r", end[-1])) end--;
    return strndup(line, (size_t)(end - line));
}

/* Returns the line of [section] that sets key, or -1; *end gets the line after the section's last
   entry, or -1 when the file has no such section. Only the first [section] counts. */
static long find(ini *file, const char *section, const char *key, long *end)
{
    long found = -1;
    int inside = 0;
    *end = -1;
    for (long i = 0; i < file->count; i++) {
        char *line = skip_spaces(file->lines[i]), *value;
        if (*line == '[') {
            if (*end >= 0) break;
            inside = strncasecmp(line + 1, section, strlen(section)) == 0 && line[strlen(section) + 1] == ']';
            if (inside) *end = i + 1;
        } else if (inside && *line && *line != ';') {
            *end = i + 1;
            if (found < 0 && (value = value_of(line, key))) { found = i; free(value); }
        }
    }
    return found;
}

uint32_t GetPrivateProfileString(const uint16_t *section, const uint16_t *key, const uint16_t *fallback, uint16_t *buffer, uint32_t size, const uint16_t *path)
{
    char *name = utf8(section), *entry = utf8(key), *file_name = utf8(path), *value = NULL, *text = NULL;
    ini file = load(file_name);
    long end, line = find(&file, name, entry, &end);
    uint32_t count = 0;
    if (line >= 0) { value = value_of(file.lines[line], entry); text = convert("UTF-16LE", "UTF-8", value, strlen(value), NULL); }
    const uint16_t *source = text ? (const uint16_t *)text : fallback;
    if (size > 0) {
        while (source && source[count] && count < size - 1) { buffer[count] = source[count]; count++; }
        buffer[count] = 0;
    }
    free(name); free(entry); free(file_name); free(value); free(text); free(file.data); free(file.lines);
    return count;
}

/* Replaces the value of key in [section], or adds the key at the end of the section, or adds the
   section at the end of the file; other lines stay as they are. Returns 0 when the file can't be
   written. */
int WritePrivateProfileString(const uint16_t *section, const uint16_t *key, const uint16_t *value, const uint16_t *path)
{
    char *name = utf8(section), *entry = utf8(key), *text = utf8(value), *file_name = utf8(path);
    ini file = load(file_name);
    long end, line = find(&file, name, entry, &end);
    FILE *out = fopen(file_name, "w");
    int written = out != NULL;
    if (out) {
        for (long i = 0; i < file.count; i++) {
            if (i == line) fprintf(out, "%s=%s\n", entry, text); else fprintf(out, "%s\n", file.lines[i]);
            if (line < 0 && i + 1 == end) fprintf(out, "%s=%s\n", entry, text);
        }
        if (end < 0) fprintf(out, "[%s]\n%s=%s\n", name, entry, text);
        written = !ferror(out) & (fclose(out) == 0);
    }
    free(name); free(entry); free(text); free(file_name); free(file.data); free(file.lines);
    return written;
}
