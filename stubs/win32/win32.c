/*
 * Stand-in for the Windows API that TelneNor.Lib.Win32Api declares (kernel32, wtsapi32, advapi32, userenv,
 * winhttp, user32), for running the project under Mono on Linux. One library, installed under the name of each
 * DLL (libwtsapi32.so, ...; kernel32 is loaded with LD_PRELOAD, since Mono maps kernel32.dll to __Internal).
 *
 * It keeps a session table in the folder named by WIN32_STUB_STATE:
 *   sessions  one line a session: "<id> <domain> <user>"
 *   console   the id of the console session
 *   window    the window registered by WTSRegisterSessionNotification (an X window id)
 * wtsevent (beside this file) plays Windows: it changes the table and posts the session messages to that window.
 * The error of a failed call is left in errno, which Mono reads for Marshal.GetLastWin32Error().
 */
#include <curl/curl.h>
#include <errno.h>
#include <iconv.h>
#include <pacparser.h>
#include <pwd.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

typedef int BOOL;

static const char *state_path(const char *name)
{
    static __thread char path[4096];
    const char *dir = getenv("WIN32_STUB_STATE");
    snprintf(path, sizeof path, "%s/%s", dir ? dir : "/tmp/win32-stub", name);
    return path;
}

/* Finds a session in the table; domain and user may be NULL. */
static BOOL find_session(int id, char *domain, char *user)
{
    FILE *f = fopen(state_path("sessions"), "r");
    int sid;
    char d[256], u[256];
    BOOL found = 0;
    if (!f)
        return 0;
    while (!found && fscanf(f, "%d %255s %255s", &sid, d, u) == 3) {
        if (sid == id) {
            found = 1;
            if (domain) strcpy(domain, d);
            if (user) strcpy(user, u);
        }
    }
    fclose(f);
    return found;
}

/* ---- kernel32 ---- */

uint32_t WTSGetActiveConsoleSessionId(void)
{
    FILE *f = fopen(state_path("console"), "r");
    unsigned int id = 0xFFFFFFFF;
    if (f) {
        if (fscanf(f, "%u", &id) != 1) id = 0xFFFFFFFF;
        fclose(f);
    }
    return id;
}

BOOL CloseHandle(void *handle)
{
    return handle != NULL;
}

/* A process handle is the pid of the process that CreateProcessAsUser started. */
uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
    pid_t pid = (pid_t)(intptr_t)handle;
    uint32_t waited = 0;
    int status;
    if (waitpid(pid, &status, 0) == pid)
        return 0; /* WAIT_OBJECT_0 */
    /* Interrupted, or already reaped by the runtime: reap the child when it ends, or wait until the pid is gone. */
    for (; waitpid(pid, &status, WNOHANG) != pid && kill(pid, 0) == 0; waited += 100) {
        if (milliseconds != 0xFFFFFFFF && waited >= milliseconds)
            return 0x102; /* WAIT_TIMEOUT */
        usleep(100000);
    }
    return 0;
}

int GetLastError(void)
{
    return errno;
}

void *GetCurrentProcess(void)
{
    return (void *)(intptr_t)-1;
}

/* ---- wtsapi32 ---- */

BOOL WTSRegisterSessionNotification(void *hwnd, int flags)
{
    FILE *f = fopen(state_path("window"), "w");
    (void)flags;
    if (!f)
        return 0;
    fprintf(f, "%lu\n", (unsigned long)(uintptr_t)hwnd);
    fclose(f);
    return 1;
}

BOOL WTSUnRegisterSessionNotification(void *hwnd)
{
    (void)hwnd;
    return unlink(state_path("window")) == 0;
}

BOOL WTSQueryUserToken(uint32_t session_id, void **token)
{
    if (!find_session((int)session_id, NULL, NULL)) {
        errno = 1008; /* ERROR_NO_TOKEN */
        return 0;
    }
    *token = (void *)(intptr_t)(session_id + 1);
    return 1;
}

BOOL WTSSendMessage(void *server, int session_id, const char *title, int title_length, const char *message,
                    int message_length, int style, int timeout, int *response, BOOL wait)
{
    (void)server; (void)title_length; (void)message_length; (void)style; (void)timeout;
    fprintf(stderr, "WTSSendMessage[%d] %s: %s\n", session_id, title ? title : "", message ? message : "");
    *response = wait ? 1 /* IDOK */ : 32001 /* IDASYNC */;
    return 1;
}

typedef struct {
    int session_id;
    char *win_station_name;
    int state;
} WTS_SESSION_INFO;

/* One block: the array, then the names it points to, so that WTSFreeMemory frees it all. */
BOOL WTSEnumerateSessions(void *server, int reserved, int version, WTS_SESSION_INFO **sessions, int *count)
{
    FILE *f = fopen(state_path("sessions"), "r");
    int id, n = 0;
    char d[256], u[256];
    WTS_SESSION_INFO *info;
    char *names;
    (void)server; (void)reserved; (void)version;
    if (f) {
        while (fscanf(f, "%d %255s %255s", &id, d, u) == 3) n++;
        rewind(f);
    }
    info = calloc(1, n * (sizeof *info + 16) + 1);
    names = (char *)(info + n);
    for (*count = 0; f && *count < n && fscanf(f, "%d %255s %255s", &id, d, u) == 3; ++*count) {
        info[*count].session_id = id;
        info[*count].win_station_name = names + *count * 16;
        snprintf(info[*count].win_station_name, 16, "Console#%d", id);
        info[*count].state = 0; /* WTSActive */
    }
    if (f) fclose(f);
    *sessions = info;
    return 1;
}

BOOL WTSQuerySessionInformation(void *server, int session_id, int info_class, char **buffer, int *bytes)
{
    char domain[256], user[256];
    (void)server;
    if (!find_session(session_id, domain, user) || (info_class != 5 && info_class != 7)) {
        errno = 87; /* ERROR_INVALID_PARAMETER */
        return 0;
    }
    *buffer = strdup(info_class == 5 ? user : domain); /* WTSUserName, WTSDomainName */
    *bytes = (int)strlen(*buffer) + 1;
    return 1;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

/* ---- advapi32 ---- */

BOOL DuplicateTokenEx(void *token, uint32_t access, void *attributes, int level, int type, void **new_token)
{
    (void)access; (void)attributes; (void)level; (void)type;
    *new_token = token;
    return token != NULL;
}

BOOL LookupPrivilegeValue(const char *system_name, const char *name, uint64_t *luid)
{
    uint64_t hash = 5381;
    (void)system_name;
    while (name && *name) hash = hash * 33 + (unsigned char)*name++;
    *luid = hash & 0xFFFF;
    return 1;
}

BOOL AdjustTokenPrivileges(void *token, BOOL disable_all, void *new_state, int length, void *previous, void *ret_length)
{
    (void)disable_all; (void)new_state; (void)length; (void)previous; (void)ret_length;
    return token != NULL;
}

BOOL OpenProcessToken(void *process, uint32_t access, void **token)
{
    (void)process; (void)access;
    *token = (void *)(intptr_t)getpid();
    return 1;
}

/* Starts the command line; a program ending in .exe is run through mono. The handle is the pid. */
typedef struct {
    void *process;
    void *thread;
    int process_id;
    int thread_id;
} PROCESS_INFORMATION;

BOOL CreateProcessAsUser(void *token, const char *application_name, const char *command_line, void *process_attributes,
                         void *thread_attributes, BOOL inherit_handles, uint32_t creation_flags, void *environment,
                         const char *current_directory, void *startup_info, PROCESS_INFORMATION *info)
{
    char *line = strdup(command_line ? command_line : ""), *p = line;
    char *argv[66];
    int argc = 1;
    pid_t pid;
    (void)token; (void)application_name; (void)process_attributes; (void)thread_attributes; (void)inherit_handles;
    (void)creation_flags; (void)environment; (void)current_directory; (void)startup_info;
    argv[0] = "mono";
    while (*p && argc < 65) {
        char end = ' ';
        while (*p == ' ') p++;
        if (!*p) break;
        if (*p == '"') { end = '"'; p++; }
        argv[argc++] = p;
        while (*p && *p != end) p++;
        if (*p) *p++ = '\0';
    }
    argv[argc] = NULL;
    if (argc == 1) {
        free(line);
        errno = 2; /* ERROR_FILE_NOT_FOUND */
        return 0;
    }
    size_t len = strlen(argv[1]);
    char **args = len > 4 && strcmp(argv[1] + len - 4, ".exe") == 0 ? argv : argv + 1;
    pid = fork();
    if (pid == 0) {
        execvp(args[0], args);
        _exit(127);
    }
    free(line);
    if (pid < 0)
        return 0;
    info->process = (void *)(intptr_t)pid;
    info->thread = (void *)(intptr_t)pid;
    info->process_id = pid;
    info->thread_id = pid;
    return 1;
}

/* The token is the uid of the local account; the password is not checked here. */
BOOL LogonUser(const char *user, const char *domain, const char *password, int logon_type, int provider, void **token)
{
    struct passwd *pw = user ? getpwnam(user) : NULL;
    (void)domain; (void)password; (void)logon_type; (void)provider;
    if (!pw || pw->pw_uid == 0) {
        errno = 1326; /* ERROR_LOGON_FAILURE */
        *token = NULL;
        return 0;
    }
    *token = (void *)(intptr_t)pw->pw_uid;
    return 1;
}

/* ---- userenv ---- */

extern char **environ;

BOOL CreateEnvironmentBlock(void **environment, void *token, BOOL inherit)
{
    (void)inherit;
    *environment = environ;
    return token != NULL;
}

BOOL DestroyEnvironmentBlock(void *environment)
{
    return environment != NULL;
}

/* ---- winhttp: the PAC file at the auto-config URL, fetched with libcurl and run by libpacparser ---- */

typedef struct {
    uint32_t flags;
    uint32_t auto_detect_flags;
    const uint16_t *auto_config_url;
    void *reserved;
    uint32_t reserved2;
    BOOL auto_logon;
} WINHTTP_AUTOPROXY_OPTIONS;

typedef struct {
    uint32_t access_type;
    uint16_t *proxy;
    uint16_t *proxy_bypass;
} WINHTTP_PROXY_INFO;

typedef struct {
    char *data;
    size_t size;
} BUFFER;

/* Converts len bytes between character sets with iconv; the result is malloc'ed and ends with zeros. */
static char *convert(const char *to, const char *from, const char *in, size_t len)
{
    iconv_t cd = iconv_open(to, from);
    size_t left = len * 2 + 4;
    char *out = calloc(left, 1), *p = out, *src = (char *)in;
    iconv(cd, &src, &len, &p, &left);
    iconv_close(cd);
    return out;
}

static char *utf16_to_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return convert("UTF-8", "UTF-16LE", (const char *)s, n * 2);
}

static size_t append(char *data, size_t size, size_t count, void *buffer)
{
    BUFFER *b = buffer;
    b->data = realloc(b->data, b->size + size * count + 1);
    memcpy(b->data + b->size, data, size * count);
    b->size += size * count;
    b->data[b->size] = '\0';
    return size * count;
}

void *WinHttpOpen(const void *agent, int access_type, void *proxy_name, void *proxy_bypass, int flags)
{
    (void)agent; (void)access_type; (void)proxy_name; (void)proxy_bypass; (void)flags;
    return (void *)1;
}

/* "DIRECT" gives no proxy; the host:port of each "PROXY host:port" entry goes into the proxy list. */
BOOL WinHttpGetProxyForUrl(void *session, const uint16_t *url, WINHTTP_AUTOPROXY_OPTIONS *options, WINHTTP_PROXY_INFO *info)
{
    char *pac_url = utf16_to_utf8(options->auto_config_url), *dest = utf16_to_utf8(url), *found = NULL;
    const char *scheme_end = strstr(dest, "://"), *start = scheme_end ? scheme_end + 3 : dest;
    char *host = strndup(start, strcspn(start, "/:?#"));
    char list[4096] = "", *entry, *rest;
    BUFFER script = { NULL, 0 };
    int error = 0;
    CURL *curl = curl_easy_init();

    curl_easy_setopt(curl, CURLOPT_URL, pac_url);
    curl_easy_setopt(curl, CURLOPT_FAILONERROR, 1L);
    curl_easy_setopt(curl, CURLOPT_WRITEFUNCTION, append);
    curl_easy_setopt(curl, CURLOPT_WRITEDATA, &script);
    if (curl_easy_perform(curl) != CURLE_OK) {
        error = 12167; /* ERROR_WINHTTP_UNABLE_TO_DOWNLOAD_SCRIPT */
    } else {
        pacparser_init();
        if (pacparser_parse_pac_string(script.data ? script.data : "") && (found = pacparser_find_proxy(dest, host)))
            found = strdup(found);
        pacparser_cleanup();
        if (!found)
            error = 12166; /* ERROR_WINHTTP_BAD_AUTO_PROXY_SCRIPT */
    }
    curl_easy_cleanup(curl);

    for (entry = found ? strtok_r(found, ";", &rest) : NULL; entry; entry = strtok_r(NULL, ";", &rest)) {
        entry += strspn(entry, " ");
        if (strncmp(entry, "PROXY ", 6) == 0)
            snprintf(list + strlen(list), sizeof list - strlen(list), "%s%s", list[0] ? ";" : "", entry + 6 + strspn(entry + 6, " "));
    }
    info->access_type = list[0] ? 3 : 1; /* WINHTTP_ACCESS_TYPE_NAMED_PROXY : WINHTTP_ACCESS_TYPE_NO_PROXY */
    info->proxy = list[0] ? (uint16_t *)convert("UTF-16LE", "UTF-8", list, strlen(list)) : NULL;
    info->proxy_bypass = NULL;
    free(pac_url); free(dest); free(host); free(script.data); free(found);
    errno = error;
    return session != NULL && error == 0;
}

BOOL WinHttpCloseHandle(void *handle)
{
    return handle != NULL;
}

/* ---- user32 ---- */

BOOL ExitWindowsEx(uint32_t flags, uint32_t reason)
{
    fprintf(stderr, "ExitWindowsEx: flags=0x%x reason=0x%x\n", flags, reason);
    return 1;
}
