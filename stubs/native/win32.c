/* Stands in for the Windows DLLs the program calls (Mono maps them here: src/App.config):
 *   kernel32.dll GetLocaleInfoEx, GetACP - this machine's C locale (nl_langinfo); ANSI code page 1252
 *                GetCPInfoExW - asked by System.Text.Encoding.CodePages for the ANSI code page (0)
 *   shell32.dll  SHFileOperationW        - copy / move into a folder, delete to the freedesktop trash
 *   mpr.dll      WNetOpenEnum, WNetEnumResource, WNetCloseEnum, WNetGetConnection - there is no
 *                Windows network here, and they say so
 * Strings come and go as UTF-16, as on Windows; file names are UTF-8. Built for x64, where
 * SHFILEOPSTRUCTW is 56 bytes. No state is shared between calls, so any thread may call. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <langinfo.h>
#include <limits.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include <wchar.h>

typedef uint16_t WCHAR;

/* ---- kernel32 ---- */

unsigned GetACP(void) { return 1252; }

/* CPINFOEXW: the ANSI code page (0) and 1252 itself are 1252, single-byte; 0 for any other. */
typedef struct { unsigned MaxCharSize; unsigned char DefaultChar[2], LeadByte[12];
                 uint16_t UnicodeDefaultChar; unsigned CodePage; uint16_t CodePageName[260]; } CPINFOEXW;

int GetCPInfoExW(unsigned page, unsigned flags, CPINFOEXW *info)
{
    (void)flags;
    if ((page != 0 && page != 1252) || !info) return 0;
    memset(info, 0, sizeof *info);
    info->MaxCharSize = 1;
    info->DefaultChar[0] = '?';
    info->UnicodeDefaultChar = '?';
    info->CodePage = 1252;
    return 1;
}

/* A strftime date picture in Windows' spelling; 0 when a part has none. */
static int picture(const char *f, char *out, size_t size)
{
    static const char from[] = "demyYbhBaADF", *const to[] =
        {"dd", "d", "MM", "yy", "yyyy", "MMM", "MMM", "MMMM", "ddd", "dddd", "MM/dd/yy", "yyyy-MM-dd"};
    size_t n = 0;
    for (; *f; f++) {
        char one[4] = {*f};
        const char *part = one, *at;
        if (*f == '%') {
            if (!*++f || !(at = strchr(from, *f))) return 0;
            part = to[at - from];
        } else if ((*f | 32) >= 'a' && (*f | 32) <= 'z') {
            one[0] = one[2] = '\'';                     /* a letter is quoted text */
            one[1] = *f;
        }
        if (n + strlen(part) >= size) return 0;
        n += strlen(strcpy(out + n, part));
    }
    return n > 0;
}

int GetLocaleInfoEx(const WCHAR *locale, unsigned type, WCHAR *data, int size)
{
    char pic[128];
    const char *s = NULL;
    wchar_t w[128];
    WCHAR u[256];
    int len = 0;
    (void)locale;                                       /* the user's own locale: this machine's */
    if (type == 14) s = nl_langinfo(RADIXCHAR);         /* LOCALE_SDECIMAL */
    else if (type == 15) s = nl_langinfo(THOUSEP);      /* LOCALE_STHOUSAND */
    else if (type == 31) s = picture(nl_langinfo(D_FMT), pic, sizeof pic) ? pic : NULL; /* SSHORTDATE */
    else if (type == 40) s = nl_langinfo(AM_STR);       /* LOCALE_S1159 */
    else if (type == 41) s = nl_langinfo(PM_STR);       /* LOCALE_S2359 */
    else if (type >= 42 && type <= 48) s = nl_langinfo(DAY_1 + (type - 41) % 7);   /* Monday first */
    else if (type >= 49 && type <= 55) s = nl_langinfo(ABDAY_1 + (type - 48) % 7);
    else if (type >= 56 && type <= 67) s = nl_langinfo(MON_1 + (type - 56));
    else if (type >= 68 && type <= 79) s = nl_langinfo(ABMON_1 + (type - 68));
    size_t n = s && *s ? mbstowcs(w, s, 127) : 0;
    if (n == 0 || n == (size_t)-1) return 0;
    for (size_t i = 0; i < n; i++)
        if (w[i] >= 0x10000) {
            u[len++] = 0xD800 + ((w[i] - 0x10000) >> 10);
            u[len++] = 0xDC00 + ((w[i] - 0x10000) & 0x3FF);
        } else u[len++] = w[i];
    u[len++] = 0;
    if (size == 0) return len;
    if (len > size) return 0;                           /* ERROR_INSUFFICIENT_BUFFER */
    memcpy(data, u, len * sizeof *u);
    return len;
}

/* ---- shell32 ---- */

typedef struct {
    void *hwnd;
    unsigned wFunc;
    const WCHAR *pFrom, *pTo;                           /* double-NUL lists */
    unsigned short fFlags;
    int fAnyOperationsAborted;
    void *hNameMappings;
    const WCHAR *lpszProgressTitle;
} SHFILEOPSTRUCTW;
_Static_assert(sizeof(void *) != 8 || sizeof(SHFILEOPSTRUCTW) == 56, "the x64 layout");

enum { FO_MOVE = 1, FO_COPY = 2, FO_DELETE = 3, FOF_RENAMEONCOLLISION = 8 };

static char *utf8(const WCHAR *w, size_t n)
{
    static const unsigned char lead[] = {0, 0xC0, 0xE0, 0xF0};
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; s && i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        int more = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        *o++ = lead[more] | c >> 6 * more;
        while (more--) *o++ = 0x80 | (c >> 6 * more & 63);
    }
    if (s) *o = 0;
    return s;
}

static size_t units(const WCHAR *w) { size_t n = 0; while (w[n]) n++; return n; }

/* The Windows error for an errno, as the program's ShellWhy reads it. */
static int why(int e)
{
    switch (e) {
    case ENOENT: case ENOTDIR: return 2;                /* not found */
    case EACCES: case EPERM: case EROFS: return 5;      /* access denied */
    case EBUSY: case ETXTBSY: return 32;                /* in use */
    case EINVAL: return 118;                            /* renamed into its own subfolder */
    case ENAMETOOLONG: return 129;
    case EEXIST: case ENOTEMPTY: case EISDIR: return 183;
    case ENOSPC: case EDQUOT: return 112;               /* ERROR_DISK_FULL */
    case ENOMEM: return 8;                              /* ERROR_NOT_ENOUGH_MEMORY */
    default: return 1117;                               /* ERROR_IO_DEVICE */
    }
}

/* A new string from a printf format; NULL (errno ENOMEM) when there is no memory. */
static char *text(const char *format, ...)
{
    char *s;
    va_list args;
    va_start(args, format);
    int n = vasprintf(&s, format, args);
    va_end(args);
    return n < 0 ? (errno = ENOMEM, NULL) : s;
}

static char *join(const char *dir, const char *name)
{
    return text("%s%s%s", dir, dir[0] && dir[strlen(dir) - 1] == '/' ? "" : "/", name);
}

/* Calls each(a/name, b/name) for every entry of folder a (b/name NULL when b is), until one
   fails. */
static int each_entry(const char *a, const char *b, int (*each)(const char *, const char *))
{
    DIR *d = opendir(a);
    struct dirent *e;
    int r = d ? 0 : why(errno);
    while (!r && (e = readdir(d))) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        char *x = join(a, e->d_name), *y = b ? join(b, e->d_name) : NULL;
        r = x && (y || !b) ? each(x, y) : 8;
        free(x), free(y);
    }
    if (d) closedir(d);
    return r;
}

static int remove_tree(const char *p, const char *unused)
{
    struct stat st;
    int r;
    (void)unused;
    if (lstat(p, &st)) return why(errno);
    if (!S_ISDIR(st.st_mode)) return unlink(p) ? why(errno) : 0;
    if ((r = each_entry(p, NULL, remove_tree))) return r;
    return rmdir(p) ? why(errno) : 0;
}

/* Copies src to dst: a folder merges into one already there, a file replaces one. Links are
   copied as links. */
static int copy_tree(const char *src, const char *dst)
{
    struct stat st, at;
    int r;
    if (lstat(src, &st)) return why(errno);
    if (S_ISDIR(st.st_mode)) {
        if (mkdir(dst, 0700) && (errno != EEXIST || stat(dst, &at) || !S_ISDIR(at.st_mode))) return why(errno);
        if ((r = each_entry(src, dst, copy_tree))) return r;
        return chmod(dst, st.st_mode & 07777) ? why(errno) : 0;
    }
    if (!lstat(dst, &at)) {
        if (S_ISDIR(at.st_mode)) return 183;            /* a file does not replace a folder */
        if (S_ISLNK(at.st_mode) && unlink(dst)) return why(errno);   /* nor writes through a link */
    }
    if (S_ISLNK(st.st_mode)) {
        char to[PATH_MAX];
        ssize_t n = readlink(src, to, sizeof to - 1);
        if (n < 0) return why(errno);
        to[n] = 0;
        if (symlink(to, dst) && (errno != EEXIST || unlink(dst) || symlink(to, dst))) return why(errno);
        return 0;
    }
    if (!S_ISREG(st.st_mode)) return 5;                 /* a device or a pipe is not copied */
    int in = open(src, O_RDONLY), out = in < 0 ? -1 : open(dst, O_WRONLY | O_CREAT | O_TRUNC, 0600);
    char buf[65536];
    ssize_t n = 0;
    r = out < 0 ? why(errno) : 0;
    while (!r && (n = read(in, buf, sizeof buf)) > 0)
        for (ssize_t done = 0, w; !r && done < n; done += w)
            if ((w = write(out, buf + done, n - done)) < 0) r = why(errno);
    struct timespec times[2] = {st.st_atim, st.st_mtim};
    if (!r && (n < 0 || fchmod(out, st.st_mode & 07777) || futimens(out, times))) r = why(errno);
    if (out >= 0 && close(out) && !r) r = why(errno);
    if (in >= 0) close(in);
    return r;
}

/* Moves src to dst: renamed where it can be, copied and removed across disks; a folder merges
   into one already there, a file replaces one. */
static int move_tree(const char *src, const char *dst)
{
    struct stat a, b;
    int r;
    if (!lstat(dst, &b) && !lstat(src, &a) && S_ISDIR(a.st_mode) != S_ISDIR(b.st_mode)) return 183;
    if (!rename(src, dst)) return 0;
    if (errno == EXDEV) return (r = copy_tree(src, dst)) ? r : remove_tree(src, NULL);
    if (errno != EEXIST && errno != ENOTEMPTY) return why(errno);
    if ((r = each_entry(src, dst, move_tree))) return r;
    return rmdir(src) ? why(errno) : 0;
}

/* Takes the first free "name - Copy.ext", "name - Copy (2).ext", ... in folder to, made there
   as an empty folder or file so that no other call takes it too. */
static char *fresh_name(const char *to, const char *base, int folder)
{
    const char *dot = folder ? NULL : strrchr(base, '.');
    int stem = dot && dot != base ? (int)(dot - base) : (int)strlen(base), fd;
    for (int n = 1;; n++) {
        char *p = n > 1 ? text("%s/%.*s - Copy (%d)%s", to, stem, base, n, base + stem)
                        : text("%s/%.*s - Copy%s", to, stem, base, base + stem);
        if (!p) return NULL;
        if (folder ? !mkdir(p, 0700) : (fd = open(p, O_WRONLY | O_CREAT | O_EXCL, 0600)) >= 0 && !close(fd))
            return p;
        free(p);
        if (errno != EEXIST) return NULL;
    }
}

static void trim(char *path)
{
    for (size_t n = strlen(path); n > 1 && path[n - 1] == '/';) path[--n] = 0;
}

/* Copies or moves src into folder to. */
static int transfer(char *src, const char *to, int move, int fresh)
{
    struct stat s, d;
    char *dst, *real_src, *real_to;
    int r = 0;
    trim(src);
    if (lstat(src, &s)) return why(errno);
    if (S_ISDIR(s.st_mode) && (real_src = realpath(src, NULL))) {
        size_t n = strlen(real_src);
        if ((real_to = realpath(to, NULL)) && !strncmp(real_to, real_src, n) && (!real_to[n] || real_to[n] == '/'))
            r = 118;                                    /* into itself or its own subfolder */
        free(real_src), free(real_to);
        if (r) return r;
    }
    const char *base = strrchr(src, '/') ? strrchr(src, '/') + 1 : src;
    if (!(dst = join(to, base))) return 8;
    if (strlen(dst) >= PATH_MAX) r = 129;
    else if (!lstat(dst, &d) && d.st_dev == s.st_dev && d.st_ino == s.st_ino && (move || !fresh)) r = 113;
    else if (!lstat(dst, &d) && fresh) {
        free(dst);
        if (!(dst = fresh_name(to, base, S_ISDIR(s.st_mode)))) return why(errno);
    }
    if (!r) r = move ? move_tree(src, dst) : copy_tree(src, dst);
    free(dst);
    return r;
}

/* Makes folder p and those it is in. */
static int folders(char *p)
{
    for (char *s = p + 1; (s = strchr(s, '/')); s++) {
        *s = 0;
        int bad = mkdir(p, 0700) && errno != EEXIST;
        *s = '/';
        if (bad) return -1;
    }
    return mkdir(p, 0700) && errno != EEXIST ? -1 : 0;
}

/* Moves path to the user's trash, $XDG_DATA_HOME/Trash else ~/.local/share/Trash, as the
   freedesktop.org Trash specification has it: the .trashinfo is made first, with O_EXCL, which
   takes its name. */
static int trash(char *path)
{
    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    char *trash, *full, *cwd = NULL, *info = NULL, *file = NULL;
    struct stat st;
    int r = 0, fd = -1;
    trim(path);
    if (lstat(path, &st)) return why(errno);
    trash = data && *data == '/' ? text("%s/Trash", data) : home ? text("%s/.local/share/Trash", home) : NULL;
    full = *path == '/' ? text("%s", path) : (cwd = getcwd(NULL, 0)) ? join(cwd, path) : NULL;
    info = trash ? text("%s/info", trash) : NULL;
    file = trash ? text("%s/files", trash) : NULL;
    if (!full || !info || !file) r = trash ? why(errno) : 5;
    else if (folders(info) || folders(file)) r = why(errno);
    const char *base = full ? strrchr(full, '/') + 1 : "";
    for (int n = 1; !r && fd < 0; n++) {               /* name, name.2, name.3, ... */
        free(info), free(file);
        info = n > 1 ? text("%s/info/%s.%d.trashinfo", trash, base, n) : text("%s/info/%s.trashinfo", trash, base);
        file = n > 1 ? text("%s/files/%s.%d", trash, base, n) : text("%s/files/%s", trash, base);
        if (!info || !file) r = 8;
        else if ((fd = open(info, O_WRONLY | O_CREAT | O_EXCL, 0600)) < 0 && errno != EEXIST) r = why(errno);
        else if (fd >= 0 && !lstat(file, &st)) close(fd), unlink(info), fd = -1;
    }
    if (!r) {
        time_t now = time(NULL);
        struct tm tm;
        char when[32];
        FILE *f = fdopen(fd, "w");
        strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", localtime_r(&now, &tm));
        if (!f) r = why(errno), close(fd);
        else {
            fputs("[Trash Info]\nPath=", f);            /* the path, %-escaped as in a URL */
            for (const unsigned char *c = (const unsigned char *)full; *c; c++)
                fprintf(f, strchr("-_.~/", *c) || ((*c | 32) >= 'a' && (*c | 32) <= 'z')
                           || (*c >= '0' && *c <= '9') ? "%c" : "%%%02X", *c);
            fprintf(f, "\nDeletionDate=%s\n", when);
            if (fclose(f)) r = why(errno);
        }
        if (!r) r = move_tree(path, file);
        if (r) unlink(info);
    }
    free(trash), free(full), free(cwd), free(info), free(file);
    return r;
}

int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    int r = 0, transfer_op = op->wFunc == FO_MOVE || op->wFunc == FO_COPY;
    char *to = NULL;
    if (!op->pFrom || (!transfer_op && op->wFunc != FO_DELETE) || (transfer_op && !op->pTo)) return 87;
    if (transfer_op && !(to = utf8(op->pTo, units(op->pTo)))) return 8;
    op->fAnyOperationsAborted = 0;                      /* nothing asks, so nothing is called off */
    for (const WCHAR *p = op->pFrom; !r && *p; p += units(p) + 1) {
        char *one = utf8(p, units(p));
        r = !one ? 8 : to ? transfer(one, to, op->wFunc == FO_MOVE, op->fFlags & FOF_RENAMEONCOLLISION) : trash(one);
        free(one);
    }
    free(to);
    return r;
}

/* ---- mpr ---- */

int WNetOpenEnum(int scope, int type, int usage, void *resource, void **handle)
{
    (void)scope, (void)type, (void)usage, (void)resource;
    *handle = NULL;
    return 1222;                                        /* ERROR_NO_NETWORK */
}

int WNetEnumResource(void *handle, int *count, void *buffer, int *size)
{
    (void)handle, (void)count, (void)buffer, (void)size;
    return 6;                                           /* ERROR_INVALID_HANDLE: none is ever opened */
}

int WNetCloseEnum(void *handle) { (void)handle; return 6; }

int WNetGetConnection(const char *local, char *remote, int *length)
{
    (void)local, (void)remote, (void)length;
    return 2250;                                        /* ERROR_NOT_CONNECTED */
}
