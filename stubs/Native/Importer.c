/* Stand-in for Importer.dll, Signal Studio's native waveform file reader (the block importer behind
 * SignalStudio.Engine.ImporterDll / WaveformLoader in SignalStudio.PATest.Models). Not the Keysight library: it reads
 * the waveform package files that the AgtWfmPkgLib2 stand-in (stubs/AgtWfmPkgLib2/WaveformPkg2.cs) writes:
 *
 *   offset      size  content (integers little-endian, except the IQ samples)
 *   0           8     magic "AGWFPKG2"
 *   8           4     uint32 format version = 1
 *   12          4     int32  H = length of the header blob
 *   16          H     header blob (WaveformHeader.Header)
 *   16+H        4     int32  scale
 *   20+H        8     int64  N = number of IQ samples
 *   28+H        1     uint8  1 if the waveform has markers
 *   29+H        4N    IQ samples: I then Q, each a big-endian int16
 *   29+H+4N     N     one marker byte per sample
 *
 * As WaveformLoader uses it: GetHeaderLen / GetHeader give the header blob (length 0 when no package is open, which
 * the loader takes for "not a waveform"); GetDataLen gives N, the number of SAMPLES; GetData hands out the IQ bytes
 * and GetMarkers the marker bytes, each in order from its own position, returning the number of bytes copied and 0 at
 * the end. Files of other formats (and encrypted ones) are not opened; the key is not needed and is ignored.
 * Entry points Cdecl, BOOL results as int, the file name UTF-16 (CharSet.Unicode). */
#define _FILE_OFFSET_BITS 64
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/types.h>

typedef struct {
    FILE *file;
    unsigned char *header;
    int32_t headerLength;
    int32_t scale;
    int64_t samples;
    int hasMarkers;
    int64_t dataOffset;   /* file offset of the first IQ byte */
    int64_t dataPosition; /* IQ bytes handed out so far */
    int64_t markerPosition;
} importer_t;

void *CreateBlockImporter(void)
{
    return calloc(1, sizeof(importer_t));
}

void Close(void *obj)
{
    importer_t *imp = obj;
    if (imp == NULL) {
        return;
    }
    if (imp->file != NULL) {
        fclose(imp->file);
    }
    free(imp->header);
    memset(imp, 0, sizeof *imp);
}

void DisposeImporter(void *obj)
{
    if (obj != NULL) {
        Close(obj);
        free(obj);
    }
}

int GetKey(void *obj)
{
    (void)obj;
    return 0x32474b41; /* any seed will do: the packages are not encrypted */
}

/* UTF-16 (as Mono marshals CharSet.Unicode) to UTF-8. */
static char *utf16_to_utf8(const uint16_t *s)
{
    size_t len = 0;
    while (s[len] != 0) len++;
    char *out = malloc(len * 3 + 1), *p = out;
    if (out == NULL) return NULL;
    for (size_t i = 0; i < len; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < len && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00);
            i++;
        }
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

static int read_le(FILE *f, void *value, size_t size)
{
    unsigned char b[8];
    if (fread(b, 1, size, f) != size) return 0;
    uint64_t v = 0;
    for (size_t i = 0; i < size; i++) v |= (uint64_t)b[i] << (8 * i);
    if (size == 4) *(uint32_t *)value = (uint32_t)v;
    else if (size == 8) *(uint64_t *)value = v;
    else *(uint8_t *)value = (uint8_t)v;
    return 1;
}

/* Open(obj, filename, key) and Open(obj, filename): the second C# overload binds to this same entry point. */
int Open(void *obj, const uint16_t *filename, const void *key)
{
    (void)key;
    importer_t *imp = obj;
    if (imp == NULL || filename == NULL) {
        return 0;
    }
    Close(imp);
    char *path = utf16_to_utf8(filename);
    if (path == NULL) {
        return 0;
    }
    FILE *f = fopen(path, "rb");
    free(path);
    if (f == NULL) {
        return 0;
    }
    char magic[8];
    uint32_t version = 0, headerLength = 0, scale = 0;
    uint64_t samples = 0;
    uint8_t markers = 0;
    if (fread(magic, 1, 8, f) != 8 || memcmp(magic, "AGWFPKG2", 8) != 0
        || !read_le(f, &version, 4) || version != 1
        || !read_le(f, &headerLength, 4) || (int32_t)headerLength < 0 || headerLength > (1u << 28)) {
        fclose(f);
        return 0;
    }
    unsigned char *header = malloc(headerLength > 0 ? headerLength : 1);
    if (header == NULL || fread(header, 1, headerLength, f) != headerLength
        || !read_le(f, &scale, 4) || !read_le(f, &samples, 8) || !read_le(f, &markers, 1)
        || (int64_t)samples < 0) {
        free(header);
        fclose(f);
        return 0;
    }
    int64_t dataOffset = 29 + (int64_t)headerLength;
    if (fseeko(f, 0, SEEK_END) != 0 || ftello(f) < dataOffset + 5 * (int64_t)samples) {
        free(header);
        fclose(f);
        return 0; /* truncated package */
    }
    imp->file = f;
    imp->header = header;
    imp->headerLength = (int32_t)headerLength;
    imp->scale = (int32_t)scale;
    imp->samples = (int64_t)samples;
    imp->hasMarkers = markers != 0;
    imp->dataOffset = dataOffset;
    imp->dataPosition = 0;
    imp->markerPosition = 0;
    return 1;
}

int GetHeaderLen(void *obj)
{
    importer_t *imp = obj;
    return (imp != NULL && imp->file != NULL) ? imp->headerLength : 0;
}

int GetHeader(void *obj, void *hdr, int len)
{
    importer_t *imp = obj;
    if (imp == NULL || imp->file == NULL || hdr == NULL || len <= 0) {
        return 0;
    }
    int count = len < imp->headerLength ? len : imp->headerLength;
    memcpy(hdr, imp->header, (size_t)count);
    return count;
}

int SupportsTCA(void *obj)
{
    (void)obj;
    return 0;
}

int64_t GetDataLen(void *obj)
{
    importer_t *imp = obj;
    return (imp != NULL && imp->file != NULL) ? imp->samples : 0;
}

static int read_at(importer_t *imp, int64_t offset, void *buffer, int64_t count)
{
    if (fseeko(imp->file, offset, SEEK_SET) != 0) {
        return 0;
    }
    return (int)fread(buffer, 1, (size_t)count, imp->file);
}

int GetData(void *obj, void *data, int len)
{
    importer_t *imp = obj;
    if (imp == NULL || imp->file == NULL || data == NULL || len <= 0) {
        return 0;
    }
    int64_t remaining = 4 * imp->samples - imp->dataPosition;
    int64_t count = len < remaining ? len : remaining;
    if (count <= 0) {
        return 0;
    }
    int got = read_at(imp, imp->dataOffset + imp->dataPosition, data, count);
    imp->dataPosition += got;
    return got;
}

int GetMarkers(void *obj, void *mkr, int len)
{
    importer_t *imp = obj;
    if (imp == NULL || imp->file == NULL || mkr == NULL || len <= 0) {
        return 0;
    }
    int64_t remaining = imp->samples - imp->markerPosition;
    int64_t count = len < remaining ? len : remaining;
    if (count <= 0) {
        return 0;
    }
    int got = read_at(imp, imp->dataOffset + 4 * imp->samples + imp->markerPosition, mkr, count);
    imp->markerPosition += got;
    return got;
}
