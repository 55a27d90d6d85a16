/*
 * Stand-in for Windows' kernel32, so that the program's NativeMethods run under Mono on Linux.
 * It exports the four calls that NativeMethods makes, under kernel32's own names, and does
 * their work with the POSIX calls. Strings go as UTF-16 with Windows' backslashes; paths are
 * turned into UTF-8 with '/' (iconv). A HANDLE is the file descriptor. Preloaded, it also wraps the
 * C library's unlink for one rule of Windows' RemoveDirectoryW (see unlink below).
 * Build: gcc -shared -fPIC -o stubs/libkernel32.so stubs/kernel32.c
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef void *HANDLE;
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)

/* Converts between UTF-16 and UTF-8 with iconv; size is in bytes at both ends. */
static int convert(const char *to, const char *from, char *in, size_t inSize, char *out, size_t outSize)
{
    iconv_t cd = iconv_open(to, from);
    size_t result = iconv(cd, &in, &inSize, &out, &outSize);
    iconv_close(cd);
    return result == (size_t)-1 ? -1 : 0;
}

/* A Windows path to a POSIX one: UTF-8, backslashes to '/', trailing separators dropped. */
static int to_path(const WCHAR *in, char *out, size_t size)
{
    size_t chars = 0, n;
    while (in[chars]) {
        chars++;
    }
    memset(out, 0, size);
    if (convert("UTF-8", "UTF-16LE", (char *)in, chars * sizeof(WCHAR), out, size - 1)) {
        return -1;
    }
    for (n = 0; out[n]; n++) {
        if (out[n] == '\\') {
            out[n] = '/';
        }
    }
    while (n > 1 && out[n - 1] == '/') {
        out[--n] = '\0';
    }
    return 0;
}

unsigned char CreateSymbolicLinkW(const WCHAR *lpSymlinkFileName, const WCHAR *lpTargetFileName, uint32_t dwFlags)
{
    char link[4096], target[4096];
    struct stat st;
    (void)dwFlags;
    if (to_path(lpSymlinkFileName, link, sizeof link) || to_path(lpTargetFileName, target, sizeof target)) {
        return 0;
    }
    /* On Windows a directory link is itself a folder: once its target is deleted, the program's
     * Directory.Exists and Directory.Delete still find and remove it. Under Mono such a link is
     * no folder and stays, so a link here whose target is gone is removed first. */
    if (lstat(link, &st) == 0 && S_ISLNK(st.st_mode) && stat(link, &st) != 0) {
        unlink(link);
    }
    return symlink(target, link) == 0;
}

HANDLE CreateFileW(const WCHAR *lpFileName, uint32_t dwDesiredAccess, uint32_t dwShareMode, void *lpSecurityAttributes,
                   uint32_t dwCreationDisposition, uint32_t dwFlagsAndAttributes, HANDLE hTemplateFile)
{
    char path[4096];
    (void)dwDesiredAccess; (void)dwShareMode; (void)lpSecurityAttributes;
    (void)dwCreationDisposition; (void)dwFlagsAndAttributes; (void)hTemplateFile;
    if (to_path(lpFileName, path, sizeof path)) {
        return INVALID_HANDLE_VALUE;
    }
    return (HANDLE)(intptr_t)open(path, O_RDONLY);
}

/* Returns the length without the terminator, or the size needed with it when the buffer is too
 * small, or 0 on failure, as Windows does. */
uint32_t GetFinalPathNameByHandleW(HANDLE hFile, WCHAR *lpszFilePath, uint32_t cchFilePath, uint32_t dwFlags)
{
    char proc[64], path[4096] = "\\\\?\\";
    WCHAR name[4096] = {0};
    size_t prefix = strlen(path);
    ssize_t len;
    uint32_t n = 0;
    (void)dwFlags;
    snprintf(proc, sizeof proc, "/proc/self/fd/%d", (int)(intptr_t)hFile);
    len = readlink(proc, path + prefix, sizeof path - prefix);
    if (len < 0 || convert("UTF-16LE", "UTF-8", path, prefix + (size_t)len, (char *)name, sizeof name - sizeof(WCHAR))) {
        return 0;
    }
    while (name[n]) {
        n++;
    }
    if (n + 1 > cchFilePath) {
        return n + 1;
    }
    memcpy(lpszFilePath, name, (n + 1) * sizeof(WCHAR));
    return n;
}

int CloseHandle(HANDLE hObject)
{
    return close((int)(intptr_t)hObject) == 0;
}

/* Windows removes a directory link named with a trailing backslash, and only the link. Mono's
 * Directory.Delete does the same by unlinking the link, but "link/" fails with ENOTDIR, so for a
 * link the trailing '/' is dropped before the C library's own unlink is called. */
int unlink(const char *pathname)
{
    static int (*next)(const char *);
    char path[4096];
    size_t n = strlen(pathname);
    struct stat st;
    if (!next) {
        next = (int (*)(const char *))dlsym(RTLD_NEXT, "unlink");
    }
    if (n > 1 && n < sizeof path && pathname[n - 1] == '/') {
        memcpy(path, pathname, n - 1);
        path[n - 1] = '\0';
        if (lstat(path, &st) == 0 && S_ISLNK(st.st_mode)) {
            return next(path);
        }
    }
    return next(pathname);
}
