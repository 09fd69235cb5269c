/*
 * Stand-in for the few Windows API entry points that FolderLocker.Core reaches when it runs on
 * a machine without Windows (the tests on Linux). It is not Windows and does not protect
 * anything: each function does the plain work its name says on the local file system, takes
 * strings as UTF-16 and reports failures as Win32 error codes in errno, which .NET hands to
 * Marshal.GetLastWin32Error. One library, copied beside the tests as kernel32.dll.so,
 * advapi32.dll.so, crypt32.dll.so, shell32.dll.so and credui.dll.so.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_DATA 13
#define ERROR_NOT_SAME_DEVICE 17
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define ERROR_LOGON_FAILURE 1326

typedef struct {
    uint32_t cbData;
    uint8_t *pbData;
} DATA_BLOB;

/* The DPAPI stand-in keeps the bytes as they are, behind this marker: no secrecy. */
static const char Marker[] = "FLSTUB-DPAPI1";
#define MARKER_LEN (sizeof(Marker) - 1)

/* UTF-16 to a newly allocated UTF-8 string; NULL for NULL. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0, o = 0;
    char *out;
    if (!s) return NULL;
    while (s[n]) n++;
    out = malloc(n * 3 + 1);
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[o++] = (char)(0xF0 | c >> 18); out[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = 0;
    return out;
}

static int exists(const char *path)
{
    struct stat st;
    return lstat(path, &st) == 0;
}

/* ERROR_FILE_NOT_FOUND when the parent folder exists, else ERROR_PATH_NOT_FOUND. */
static int missing_code(const char *path)
{
    char *copy = strdup(path), *slash = strrchr(copy, '/');
    int code = ERROR_FILE_NOT_FOUND;
    if (slash && slash != copy) { *slash = 0; if (!exists(copy)) code = ERROR_PATH_NOT_FOUND; }
    free(copy);
    return code;
}

/* ---- kernel32 ---- */

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}

int CloseHandle(intptr_t handle)
{
    (void)handle;
    return 1;
}

/* Without flags MoveFileEx never replaces the target, so an existing one is refused. */
int MoveFileExW(const uint16_t *from, const uint16_t *to, uint32_t flags)
{
    char *src = utf8(from), *dst = utf8(to);
    int ok = 0, code = 0;
    (void)flags;
    if (!src || !dst) code = ERROR_INVALID_PARAMETER;
    else if (!exists(src)) code = missing_code(src);
    else if (exists(dst)) code = ERROR_ALREADY_EXISTS;
    else if (rename(src, dst) == 0) ok = 1;
    else if (errno == ENOENT) code = ERROR_PATH_NOT_FOUND;
    else if (errno == EXDEV) code = ERROR_NOT_SAME_DEVICE;
    else code = ERROR_ACCESS_DENIED;
    free(src);
    free(dst);
    errno = code;
    return ok;
}

/* ---- crypt32 ---- */

int CryptProtectData(DATA_BLOB *in, const uint16_t *description, void *entropy, void *reserved,
    void *prompt, uint32_t flags, DATA_BLOB *out)
{
    (void)description; (void)entropy; (void)reserved; (void)prompt; (void)flags;
    out->cbData = (uint32_t)MARKER_LEN + in->cbData;
    out->pbData = malloc(out->cbData);
    memcpy(out->pbData, Marker, MARKER_LEN);
    if (in->cbData) memcpy(out->pbData + MARKER_LEN, in->pbData, in->cbData);
    return 1;
}

int CryptUnprotectData(DATA_BLOB *in, void *description, void *entropy, void *reserved,
    void *prompt, uint32_t flags, DATA_BLOB *out)
{
    (void)description; (void)entropy; (void)reserved; (void)prompt; (void)flags;
    if (in->cbData < MARKER_LEN || memcmp(in->pbData, Marker, MARKER_LEN) != 0) {
        errno = ERROR_INVALID_DATA;
        return 0;
    }
    out->cbData = in->cbData - (uint32_t)MARKER_LEN;
    out->pbData = malloc(out->cbData ? out->cbData : 1);
    memcpy(out->pbData, in->pbData + MARKER_LEN, out->cbData);
    return 1;
}

/* ---- advapi32 ---- */

/* The "descriptor" is the SDDL text itself; text that does not start like SDDL is refused. */
int ConvertStringSecurityDescriptorToSecurityDescriptorW(const uint16_t *sddl, uint32_t revision,
    void **descriptor, uint32_t *size)
{
    size_t n = 0;
    if (!sddl || revision != 1 || !strchr("OGDS", (char)sddl[0]) || sddl[0] == 0 || sddl[1] != ':') {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    while (sddl[n]) n++;
    *descriptor = malloc((n + 1) * 2);
    memcpy(*descriptor, sddl, (n + 1) * 2);
    if (size) *size = (uint32_t)((n + 1) * 2);
    return 1;
}

/* Keeps nothing: only checks that the path is there. */
int SetFileSecurityW(const uint16_t *path, uint32_t info, void *descriptor)
{
    char *p = utf8(path);
    int ok = p && exists(p);
    (void)info; (void)descriptor;
    errno = ok ? 0 : (p ? missing_code(p) : ERROR_INVALID_PARAMETER);
    free(p);
    return ok;
}

/* Keeps nothing either: only checks that the path is there; the result is the error code. */
uint32_t SetNamedSecurityInfoW(const uint16_t *path, uint32_t type, uint32_t info, void *owner,
    void *group, void *dacl, void *sacl)
{
    char *p = utf8(path);
    uint32_t code = !p ? ERROR_INVALID_PARAMETER : exists(p) ? 0 : (uint32_t)missing_code(p);
    (void)type; (void)info; (void)owner; (void)group; (void)dacl; (void)sacl;
    free(p);
    return code;
}

/* Writes the header of an ACL with no entries: revision, size, entry count 0. */
int InitializeAcl(uint8_t *acl, uint32_t length, uint32_t revision)
{
    if (length < 8 || (revision != 2 && revision != 4)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    memset(acl, 0, 8);
    acl[0] = (uint8_t)revision;
    acl[2] = (uint8_t)length;
    acl[3] = (uint8_t)(length >> 8);
    return 1;
}

/* No Windows accounts here: every logon is refused. */
int LogonUserW(const uint16_t *user, const uint16_t *domain, const uint16_t *password,
    uint32_t type, uint32_t provider, intptr_t *token)
{
    (void)user; (void)domain; (void)password; (void)type; (void)provider;
    *token = 0;
    errno = ERROR_LOGON_FAILURE;
    return 0;
}

/* ---- shell32 ---- */

void SHChangeNotify(int32_t event, uint32_t flags, const void *item1, const void *item2)
{
    (void)event; (void)flags; (void)item1; (void)item2;
}

/* ---- credui ---- */

/* No prompt can be shown here. */
uint32_t CredUIPromptForWindowsCredentialsW(void *info, uint32_t authError, uint32_t *package,
    void *inBuffer, uint32_t inSize, void **outBuffer, uint32_t *outSize, int32_t *save, uint32_t flags)
{
    (void)info; (void)authError; (void)package; (void)inBuffer; (void)inSize; (void)save; (void)flags;
    *outBuffer = NULL;
    *outSize = 0;
    return ERROR_NOT_SUPPORTED;
}
