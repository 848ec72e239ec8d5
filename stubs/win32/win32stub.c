/*
 * Stand-in for the Windows named-pipe API of kernel32.dll, for ChangeWindowMessageFilter of
 * user32.dll and for the native helper DLL browserutil.dll, so the agent and its clients run under
 * Mono on Linux (App.config's dllmap sends all three to this library). Only the functions the C#
 * code declares are here.
 *
 * A pipe name is a Linux abstract-namespace AF_UNIX SOCK_SEQPACKET socket, which keeps message
 * boundaries; a handle is a socket descriptor of 3 or more. Errors go to errno as the Windows code,
 * which Mono reports as the last Win32 error of a SetLastError=true call.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

#define INVALID_HANDLE_VALUE ((intptr_t)-1)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_GEN_FAILURE 31
#define ERROR_BROKEN_PIPE 109
#define ERROR_SEM_TIMEOUT 121
#define ERROR_PIPE_BUSY 231
#define ERROR_PIPE_NOT_CONNECTED 233
#define ERROR_MORE_DATA 234

/* Sets errno to the Windows code for a Linux error (0: end of stream) and returns FALSE. */
static int fail(int err)
{
    switch (err) {
    case 0: case EPIPE: case ECONNRESET: errno = ERROR_BROKEN_PIPE; break;
    case ENOENT: case ECONNREFUSED: errno = ERROR_FILE_NOT_FOUND; break;
    case EAGAIN: case EADDRINUSE: errno = ERROR_PIPE_BUSY; break;
    case EBADF: case ENOTSOCK: errno = ERROR_INVALID_HANDLE; break;
    case ENOTCONN: case EINVAL: errno = ERROR_PIPE_NOT_CONNECTED; break;
    default: errno = ERROR_GEN_FAILURE; break;
    }
    return 0;
}

/* The abstract address of a pipe name: a NUL, then the UTF-16 name as UTF-8. */
static socklen_t pipe_address(const uint16_t *name, struct sockaddr_un *addr)
{
    size_t n = 1;
    memset(addr, 0, sizeof *addr);
    addr->sun_family = AF_UNIX;
    for (; *name && n + 3 < sizeof addr->sun_path; name++) {
        unsigned c = *name;
        if (c >= 0x800)
            addr->sun_path[n++] = (char)(0xE0 | c >> 12);
        if (c >= 0x80)
            addr->sun_path[n++] = (char)(c >= 0x800 ? 0x80 | (c >> 6 & 0x3F) : 0xC0 | c >> 6);
        addr->sun_path[n++] = (char)(c >= 0x80 ? 0x80 | (c & 0x3F) : c);
    }
    return (socklen_t)(offsetof(struct sockaddr_un, sun_path) + n);
}

/* Moves a descriptor to 3 or more: a SafeFileHandle of 0 would be invalid. */
static int handle_fd(int fd)
{
    if (fd >= 0 && fd < 3) {
        int h = fcntl(fd, F_DUPFD_CLOEXEC, 3);
        close(fd);
        fd = h;
    }
    return fd;
}

/* The unread rest of a message that was larger than the reader's buffer, per descriptor. */
struct rest { int fd; char *data; size_t off, len; struct rest *next; };
static struct rest *rests;
static pthread_mutex_t rests_lock = PTHREAD_MUTEX_INITIALIZER;

static struct rest *take_rest(int fd)
{
    struct rest **p, *r = NULL;
    pthread_mutex_lock(&rests_lock);
    for (p = &rests; *p; p = &(*p)->next) {
        if ((*p)->fd == fd) {
            r = *p;
            *p = r->next;
            break;
        }
    }
    pthread_mutex_unlock(&rests_lock);
    return r;
}

static void free_rest(struct rest *r)
{
    if (r) {
        free(r->data);
        free(r);
    }
}

/* browserutil.dll: one instance of a pipe, bound and listening; it takes one pending client. */
static intptr_t create_pipe(const uint16_t *name)
{
    struct sockaddr_un addr;
    socklen_t len = pipe_address(name, &addr);
    int fd = handle_fd(socket(AF_UNIX, SOCK_SEQPACKET | SOCK_CLOEXEC, 0));
    if (fd < 0 || bind(fd, (struct sockaddr *)&addr, len) < 0 || listen(fd, 0) < 0) {
        int err = errno;
        if (fd >= 0)
            close(fd);
        fail(err);
        return INVALID_HANDLE_VALUE;
    }
    return fd;
}

intptr_t CreateNamedPipeMaxInstancesRestrictedW(const uint16_t *name) { return create_pipe(name); }
intptr_t CreateNamedPipeRestrictedW(const uint16_t *name) { return create_pipe(name); }

/* Accepts a client and puts the connection on the handle's own number, which closes the listening
 * socket and frees the name for the next instance. */
int ConnectNamedPipe(intptr_t h, void *overlapped)
{
    int c;
    struct pollfd p = { (int)h, POLLIN, 0 };
    while (poll(&p, 1, -1) < 0 && errno == EINTR)
        ;
    /* Refuses further clients (they wait for the next instance): one that connected after the
     * accept would be dropped when dup3 closes the listening socket. */
    shutdown((int)h, SHUT_RD);
    while ((c = accept4((int)h, NULL, NULL, SOCK_CLOEXEC)) < 0 && errno == EINTR)
        ;
    if (c < 0)
        return fail(errno);
    dup3(c, (int)h, O_CLOEXEC);
    close(c);
    return 1;
}

/* The client sees the end of the pipe; the handle stays open until CloseHandle. */
int DisconnectNamedPipe(intptr_t h)
{
    free_rest(take_rest((int)h));
    return shutdown((int)h, SHUT_RDWR) < 0 ? fail(errno) : 1;
}

int FlushFileBuffers(intptr_t h) { return 1; }

/* shutdown first: it wakes a thread blocked in accept or recv on the handle, close alone does not. */
int CloseHandle(intptr_t h)
{
    free_rest(take_rest((int)h));
    shutdown((int)h, SHUT_RDWR);
    return close((int)h) < 0 ? fail(errno) : 1;
}

int ReadFile(intptr_t h, void *buffer, uint32_t size, uint32_t *read, void *overlapped)
{
    struct rest *r = take_rest((int)h);
    size_t n;
    if (!r) {
        ssize_t len;
        /* MSG_TRUNC makes the peek return the whole message's length */
        while ((len = recv((int)h, NULL, 0, MSG_PEEK | MSG_TRUNC)) < 0 && errno == EINTR)
            ;
        if (len <= 0)
            return fail(len < 0 ? errno : 0);
        r = calloc(1, sizeof *r);
        r->fd = (int)h;
        r->data = malloc((size_t)len);
        r->len = (size_t)len;
        if (recv((int)h, r->data, r->len, 0) != len) {
            int err = errno;
            free_rest(r);
            return fail(err);
        }
    }
    n = r->len - r->off < size ? r->len - r->off : size;
    memcpy(buffer, r->data + r->off, n);
    r->off += n;
    *read = (uint32_t)n;
    if (r->off < r->len) {
        pthread_mutex_lock(&rests_lock);
        r->next = rests;
        rests = r;
        pthread_mutex_unlock(&rests_lock);
        errno = ERROR_MORE_DATA;
        return 0;
    }
    free_rest(r);
    return 1;
}

int WriteFile(intptr_t h, const void *buffer, uint32_t size, uint32_t *written, void *overlapped)
{
    ssize_t n;
    while ((n = send((int)h, buffer, size, MSG_NOSIGNAL)) < 0 && errno == EINTR)
        ;
    if (n < 0)
        return fail(errno);
    *written = (uint32_t)n;
    return 1;
}

/* Connects a client; the name is missing while no instance listens, busy while one waits. */
intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                     uint32_t creation, uint32_t flags, intptr_t templ)
{
    struct sockaddr_un addr;
    socklen_t len = pipe_address(name, &addr);
    int fd = handle_fd(socket(AF_UNIX, SOCK_SEQPACKET | SOCK_CLOEXEC | SOCK_NONBLOCK, 0));
    if (fd < 0 || connect(fd, (struct sockaddr *)&addr, len) < 0) {
        int err = errno;
        if (fd >= 0)
            close(fd);
        fail(err);
        return INVALID_HANDLE_VALUE;
    }
    fcntl(fd, F_SETFL, 0);
    return fd;
}

/* Waits until an instance of the pipe listens: polls /proc/net/unix every 10 ms, as connecting to
 * look would hand the server a client. NMPWAIT_WAIT_FOREVER (0xFFFFFFFF) waits without end. */
int WaitNamedPipeW(const uint16_t *name, uint32_t timeout)
{
    struct sockaddr_un addr;
    size_t len = pipe_address(name, &addr) - offsetof(struct sockaddr_un, sun_path);
    char path[sizeof addr.sun_path + 1], line[512];
    uint32_t waited;
    path[0] = '@';
    memcpy(path + 1, addr.sun_path + 1, len - 1);
    path[len] = 0;
    for (waited = 0; timeout == 0xFFFFFFFF || waited < timeout; waited += 10) {
        FILE *f;
        int found = 0;
        usleep(10000);
        f = fopen("/proc/net/unix", "r");
        while (f && !found && fgets(line, sizeof line, f)) {
            unsigned long flags;
            int pos = 0;
            line[strcspn(line, "\n")] = 0;
            /* Num RefCount Protocol Flags Type St Inode Path; flag 0x10000: listening */
            if (sscanf(line, "%*s %*s %*s %lx %*s %*s %*s %n", &flags, &pos) == 1 && pos > 0)
                found = (flags & 0x10000) && strcmp(line + pos, path) == 0;
        }
        if (f)
            fclose(f);
        if (found)
            return 1;
    }
    errno = ERROR_SEM_TIMEOUT;
    return 0;
}

/* Message mode is what a SOCK_SEQPACKET socket has anyway. */
int SetNamedPipeHandleState(intptr_t h, uint32_t *mode, void *maxCollectionCount, void *collectDataTimeout)
{
    return 1;
}

/* user32.dll */
int ChangeWindowMessageFilter(uint32_t message, uint32_t flag) { return 1; }
