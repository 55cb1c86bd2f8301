/* Stand-in for Windows' user32.dll off Windows: only the low-level hook calls that
   GlobalInputHook makes. Mono loads it as libuser32.so from beside the assembly. It reads the
   button and key presses and releases of every X client through the X server's RECORD extension
   and calls each installed hook procedure with HC_ACTION, the Windows message and a filled
   MSLLHOOKSTRUCT or KBDLLHOOKSTRUCT. Windows calls a low-level hook on the thread that installed
   it; this calls it from its own reading thread. */
#include <X11/XKBlib.h>
#include <X11/Xlib.h>
#include <X11/Xproto.h>
#include <X11/keysym.h>
#include <X11/extensions/record.h>
#include <errno.h>
#include <pthread.h>
#include <semaphore.h>
#include <stdint.h>

typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);
typedef struct { int32_t x, y; uint32_t mouseData, flags, time; uintptr_t extraInfo; } MSLLHOOKSTRUCT;
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t extraInfo; } KBDLLHOOKSTRUCT;

enum { WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, MAX_HOOKS = 16, LLKHF_ALTDOWN = 0x20, LLKHF_UP = 0x80 };

static struct { int id; HOOKPROC proc; } hooks[MAX_HOOKS];
static pthread_mutex_t hooks_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_mutex_t record_lock = PTHREAD_MUTEX_INITIALIZER;
/* RECORD needs a connection to set it up and one that the reading thread alone uses; key
   symbols are asked on a third, so that no connection is used from two threads. */
static Display *control_display, *data_display, *keys_display;
static XRecordContext context;
static pthread_t reader;
static sem_t enabled;
static int reading;

/* Calls every procedure of that hook type; the lock held makes UnhookWindowsHookEx wait for a
   call in progress, so no procedure is called after it returns. */
static void call_hooks(int id, uintptr_t message, void *info)
{
    pthread_mutex_lock(&hooks_lock);
    for (int i = 0; i < MAX_HOOKS; i++)
        if (hooks[i].proc && hooks[i].id == id)
            hooks[i].proc(0, message, (intptr_t)info);
    pthread_mutex_unlock(&hooks_lock);
}

/* Windows' virtual-key code for letters and digits, which share their ASCII codes. */
static uint32_t virtual_key(unsigned keycode)
{
    KeySym sym = XkbKeycodeToKeysym(keys_display, keycode, 0, 0);
    if (sym >= XK_a && sym <= XK_z) return (uint32_t)(sym - XK_a + 'A');
    if (sym >= XK_0 && sym <= XK_9) return (uint32_t)sym;
    return 0;
}

static void on_record(XPointer closure, XRecordInterceptData *record)
{
    (void)closure;
    if (record->category == XRecordStartOfData)
        sem_post(&enabled);
    if (record->category == XRecordFromServer) {
        const xEvent *event = (const xEvent *)record->data;
        int type = event->u.u.type & 0x7f, button = event->u.u.detail;
        int press = type == KeyPress || type == ButtonPress;
        uint32_t time = event->u.keyButtonPointer.time;
        if (type == KeyPress || type == KeyRelease) {
            int alt = (event->u.keyButtonPointer.state & Mod1Mask) != 0;
            KBDLLHOOKSTRUCT key = { virtual_key(button), button - 8u,
                                    (alt ? LLKHF_ALTDOWN : 0) | (press ? 0 : LLKHF_UP), time, 0 };
            /* WM_KEYDOWN, WM_KEYUP, and with Alt held WM_SYSKEYDOWN, WM_SYSKEYUP */
            call_hooks(WH_KEYBOARD_LL, (alt ? 0x0104 : 0x0100) + !press, &key);
        } else if ((type == ButtonPress || type == ButtonRelease) && (press || button < 4 || button > 7)) {
            MSLLHOOKSTRUCT mouse = { event->u.keyButtonPointer.rootX, event->u.keyButtonPointer.rootY, 0, 0, time, 0 };
            uintptr_t message;
            if (button == 1) message = 0x0201 + !press;          /* WM_LBUTTONDOWN / UP */
            else if (button == 2) message = 0x0207 + !press;     /* WM_MBUTTONDOWN / UP */
            else if (button == 3) message = 0x0204 + !press;     /* WM_RBUTTONDOWN / UP */
            else if (button <= 7) {                              /* WM_MOUSEWHEEL / WM_MOUSEHWHEEL */
                message = button <= 5 ? 0x020A : 0x020E;
                mouse.mouseData = (uint32_t)(button == 4 || button == 7 ? 120 : -120) << 16;
            } else {                                             /* WM_XBUTTONDOWN / UP */
                message = 0x020B + !press;
                mouse.mouseData = (uint32_t)(button - 7) << 16;
            }
            call_hooks(WH_MOUSE_LL, message, &mouse);
        }
    }
    XRecordFreeData(record);
}

static void *read_events(void *unused)
{
    (void)unused;
    if (!XRecordEnableContext(data_display, context, on_record, NULL))
        sem_post(&enabled); /* never enabled, so no start of data will come */
    return NULL;
}

static void close_displays(void)
{
    Display **displays[] = { &control_display, &data_display, &keys_display };
    for (int i = 0; i < 3; i++)
        if (*displays[i]) {
            XCloseDisplay(*displays[i]);
            *displays[i] = NULL;
        }
}

/* Starts the reading thread for the first hook; 0 when there is no X server with RECORD. */
static int start_recording(void)
{
    int major, minor;
    control_display = XOpenDisplay(NULL);
    data_display = XOpenDisplay(NULL);
    keys_display = XOpenDisplay(NULL);
    if (control_display && data_display && keys_display && XRecordQueryVersion(control_display, &major, &minor)) {
        XRecordRange *range = XRecordAllocRange();
        range->device_events.first = KeyPress;
        range->device_events.last = ButtonRelease;
        XRecordClientSpec clients = XRecordAllClients;
        context = XRecordCreateContext(control_display, 0, &clients, 1, &range, 1);
        XFree(range);
        XSync(control_display, False);
        sem_init(&enabled, 0, 0);
        if (context && pthread_create(&reader, NULL, read_events, NULL) == 0) {
            /* A disable sent before the thread has enabled the context would be lost, and the
               thread would never end: so the start waits for it. */
            sem_wait(&enabled);
            return reading = 1;
        }
        if (context) XRecordFreeContext(control_display, context);
    }
    close_displays();
    return 0;
}

/* Ends the reading thread once the last hook is gone, so that the runtime that called in from it
   does not wait for it at exit. */
static void stop_recording(void)
{
    XRecordDisableContext(control_display, context);
    XSync(control_display, False);
    pthread_join(reader, NULL);
    XRecordFreeContext(control_display, context);
    close_displays();
    reading = 0;
}

void *SetWindowsHookEx(int idHook, HOOKPROC lpfn, void *hmod, uint32_t threadId)
{
    (void)hmod;
    (void)threadId;
    void *handle = NULL;
    pthread_mutex_lock(&record_lock);
    if (lpfn && (idHook == WH_MOUSE_LL || idHook == WH_KEYBOARD_LL) && (reading || start_recording())) {
        pthread_mutex_lock(&hooks_lock);
        for (int i = 0; i < MAX_HOOKS && !handle; i++)
            if (!hooks[i].proc) {
                hooks[i].id = idHook;
                hooks[i].proc = lpfn;
                handle = (void *)(intptr_t)(i + 1);
            }
        pthread_mutex_unlock(&hooks_lock);
    }
    pthread_mutex_unlock(&record_lock);
    /* ERROR_INVALID_FUNCTION: no X server with RECORD, not a low-level hook, or no room */
    if (!handle) errno = 1;
    return handle;
}

int UnhookWindowsHookEx(void *hook)
{
    intptr_t index = (intptr_t)hook - 1;
    if (index < 0 || index >= MAX_HOOKS) return 0;
    pthread_mutex_lock(&record_lock);
    pthread_mutex_lock(&hooks_lock);
    int installed = hooks[index].proc != NULL, left = 0;
    hooks[index].proc = NULL;
    for (int i = 0; i < MAX_HOOKS; i++)
        left += hooks[i].proc != NULL;
    pthread_mutex_unlock(&hooks_lock);
    if (installed && !left) stop_recording();
    pthread_mutex_unlock(&record_lock);
    return installed;
}
intptr_t CallNextHookEx(void *hook, int code, uintptr_t wParam, intptr_t lParam)
{
    (void)hook;
    (void)code;
    (void)wParam;
    (void)lParam;
    return 0;
}
