/*
 * Plays Windows for the win32 stand-in (win32.c): changes the session table in $WIN32_STUB_STATE and posts a
 * session message to the window that WTSRegisterSessionNotification recorded, as Mono's X11 driver receives a
 * posted message: a ClientMessage of type _SWF_PostMessageAtom with l[0..3] = hwnd, message, wParam, lParam.
 *
 *   wtsevent add <id> <domain> <user>      table only: a session that is already logged on (and the console)
 *   wtsevent logon <id> <domain> <user>    adds the session, makes it the console, posts WTS_SESSION_LOGON
 *   wtsevent logoff <id>                   removes the session, posts WTS_SESSION_LOGOFF
 *   wtsevent lock|unlock|console-connect|console-disconnect|remote-connect|remote-disconnect <id>
 *   wtsevent query-end-session [logoff]    WM_QUERYENDSESSION (lParam 0: shutdown, ENDSESSION_LOGOFF: logoff)
 *   wtsevent end-session                   WM_ENDSESSION
 */
#include <X11/Xlib.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static char path[4096];

static const char *state_path(const char *name)
{
    const char *dir = getenv("WIN32_STUB_STATE");
    snprintf(path, sizeof path, "%s/%s", dir ? dir : "/tmp/win32-stub", name);
    return path;
}

/* Rewrites the table without session id, then with the new line when one is given. */
static void update_table(int id, const char *line)
{
    char lines[64][600], buf[600];
    int n = 0, sid, i;
    FILE *f = fopen(state_path("sessions"), "r");
    while (f && n < 64 && fgets(buf, sizeof buf, f))
        if (sscanf(buf, "%d", &sid) == 1 && sid != id)
            strcpy(lines[n++], buf);
    if (f) fclose(f);
    f = fopen(state_path("sessions"), "w");
    if (!f) { perror(path); exit(1); }
    for (i = 0; i < n; i++) fputs(lines[i], f);
    if (line) fputs(line, f);
    fclose(f);
}

static void set_console(const char *id)
{
    FILE *f = fopen(state_path("console"), "w");
    if (!f) { perror(path); exit(1); }
    fprintf(f, "%s\n", id);
    fclose(f);
}

static int post(long message, long wparam, long lparam)
{
    unsigned long window = 0;
    FILE *f = fopen(state_path("window"), "r");
    Display *display;
    XEvent event;
    if (!f || fscanf(f, "%lu", &window) != 1) {
        fprintf(stderr, "wtsevent: no window registered in %s\n", path);
        return 1;
    }
    fclose(f);
    display = XOpenDisplay(NULL);
    if (!display) {
        fprintf(stderr, "wtsevent: cannot open display\n");
        return 1;
    }
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = window;
    event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = (long)window;
    event.xclient.data.l[1] = message;
    event.xclient.data.l[2] = wparam;
    event.xclient.data.l[3] = lparam;
    XSendEvent(display, window, False, 0, &event);
    XFlush(display);
    XCloseDisplay(display);
    printf("posted 0x%lx wParam=%ld lParam=%ld to window %lu\n", message, wparam, lparam, window);
    return 0;
}

int main(int argc, char **argv)
{
    static const char *codes[] = { "", "console-connect", "console-disconnect", "remote-connect",
                                   "remote-disconnect", "logon", "logoff", "lock", "unlock" };
    char line[600];
    int i;
    if (argc < 2) {
        fprintf(stderr, "usage: wtsevent add|logon <id> <domain> <user> | logoff|lock|unlock|... <id>"
                        " | query-end-session [logoff] | end-session\n");
        return 2;
    }
    if (strcmp(argv[1], "query-end-session") == 0)
        return post(0x11, 0, argc > 2 && strcmp(argv[2], "logoff") == 0 ? (long)0x80000000 : 0);
    if (strcmp(argv[1], "end-session") == 0)
        return post(0x16, 1, 0);
    if (argc < 3) {
        fprintf(stderr, "wtsevent %s: session id missing\n", argv[1]);
        return 2;
    }
    if (strcmp(argv[1], "add") == 0 || strcmp(argv[1], "logon") == 0) {
        if (argc < 5) {
            fprintf(stderr, "wtsevent %s: <id> <domain> <user>\n", argv[1]);
            return 2;
        }
        snprintf(line, sizeof line, "%s %s %s\n", argv[2], argv[3], argv[4]);
        update_table(atoi(argv[2]), line);
        set_console(argv[2]);
        if (strcmp(argv[1], "add") == 0)
            return 0;
    }
    if (strcmp(argv[1], "logoff") == 0)
        update_table(atoi(argv[2]), NULL);
    for (i = 1; i < 9; i++)
        if (strcmp(argv[1], codes[i]) == 0)
            return post(0x2B1, i, atol(argv[2]));
    fprintf(stderr, "wtsevent: unknown event %s\n", argv[1]);
    return 2;
}
