/* Stand-in for Windows' user32.dll under Mono: the calls FXSearch.Native declares, done on X11.
   Build: gcc -shared -fPIC -o libuser32.so user32.c -lX11 -lXext -lgdiplus -lpthread;
   put its folder on LD_LIBRARY_PATH. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <X11/extensions/shape.h>
#include <pthread.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>

#define WM_HOTKEY 0x0312
#define MODS (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)

typedef struct { int used, id; Window hwnd; KeyCode code; unsigned mods; } Hotkey;

static Hotkey keys[16];
static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int ignore_error(Display *d, XErrorEvent *e) { return 0; }

static void post_hotkey(Hotkey *k)
{
  XEvent m = {0};
  m.xclient.type = ClientMessage;
  m.xclient.window = k->hwnd;
  m.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
  m.xclient.format = 32;
  m.xclient.data.l[0] = (long)k->hwnd;
  m.xclient.data.l[1] = WM_HOTKEY;
  m.xclient.data.l[2] = k->id;
  XSendEvent(dpy, k->hwnd, False, NoEventMask, &m);
  XFlush(dpy);
}

static void *event_loop(void *arg)
{
  struct pollfd p = { ConnectionNumber(dpy), POLLIN, 0 };
  for (;;)
  {
    poll(&p, 1, 100);
    pthread_mutex_lock(&lock);
    while (XPending(dpy))
    {
      XEvent ev;
      XNextEvent(dpy, &ev);
      if (ev.type != KeyPress) continue;
      for (int i = 0; i < 16; i++)
        if (keys[i].used && keys[i].code == ev.xkey.keycode && keys[i].mods == (ev.xkey.state & MODS))
          post_hotkey(&keys[i]);
    }
    pthread_mutex_unlock(&lock);
  }
  return NULL;
}

/* Called with the lock held. */
static Display *display(void)
{
  if (!dpy && (dpy = XOpenDisplay(NULL)))
  {
    pthread_t t;
    XSetErrorHandler(ignore_error);
    pthread_create(&t, NULL, event_loop, NULL);
  }
  return dpy;
}

static KeySym vk_keysym(unsigned vk)
{
  if (vk == 0x20) return XK_space;
  if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
  if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
  if (vk >= 0x70 && vk <= 0x7B) return XK_F1 + (vk - 0x70);
  return NoSymbol;
}

static void grab(Hotkey *k, int on)
{
  unsigned locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
  Window root = DefaultRootWindow(dpy);
  for (int i = 0; i < 4; i++)
  {
    if (on) XGrabKey(dpy, k->code, k->mods | locks[i], root, False, GrabModeAsync, GrabModeAsync);
    else XUngrabKey(dpy, k->code, k->mods | locks[i], root);
  }
  XSync(dpy, False);
}

int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk)
{
  int ok = 0;
  KeySym sym = vk_keysym(vk);
  pthread_mutex_lock(&lock);
  if (sym != NoSymbol && display())
  {
    for (int i = 0; i < 16 && !ok; i++)
    {
      if (keys[i].used) continue;
      Hotkey k = { 1, id, (Window)(uintptr_t)hwnd, XKeysymToKeycode(dpy, sym), 0 };
      if (mods & 1) k.mods |= Mod1Mask;
      if (mods & 2) k.mods |= ControlMask;
      if (mods & 4) k.mods |= ShiftMask;
      if (mods & 8) k.mods |= Mod4Mask;
      keys[i] = k;
      grab(&keys[i], 1);
      ok = 1;
    }
  }
  pthread_mutex_unlock(&lock);
  return ok;
}

int UnregisterHotKey(void *hwnd, int id)
{
  int ok = 0;
  pthread_mutex_lock(&lock);
  for (int i = 0; i < 16; i++)
  {
    if (!keys[i].used || keys[i].hwnd != (Window)(uintptr_t)hwnd || keys[i].id != id) continue;
    keys[i].used = 0;
    grab(&keys[i], 0);
    ok = 1;
  }
  pthread_mutex_unlock(&lock);
  return ok;
}

void *GetForegroundWindow(void)
{
  Window w = 0;
  int revert;
  pthread_mutex_lock(&lock);
  if (display())
  {
    XGetInputFocus(dpy, &w, &revert);
    if (w == None || w == PointerRoot) w = DefaultRootWindow(dpy);
  }
  pthread_mutex_unlock(&lock);
  return (void *)(uintptr_t)w;
}

unsigned GetWindowThreadProcessId(void *hwnd, unsigned *pid)
{
  Window w = (Window)(uintptr_t)hwnd, root, parent, *children;
  unsigned n;
  *pid = 0;
  pthread_mutex_lock(&lock);
  if (display())
  {
    Atom prop = XInternAtom(dpy, "_NET_WM_PID", False);
    while (w && !*pid)
    {
      Atom type;
      int format;
      unsigned long count, after;
      unsigned char *data = NULL;
      if (XGetWindowProperty(dpy, w, prop, 0, 1, False, XA_CARDINAL, &type, &format, &count, &after, &data) == Success && data)
      {
        if (count == 1) *pid = (unsigned)*(long *)data;
        XFree(data);
      }
      if (!XQueryTree(dpy, w, &root, &parent, &children, &n)) break;
      if (children) XFree(children);
      w = parent == root ? 0 : parent;
    }
  }
  pthread_mutex_unlock(&lock);
  return *pid ? 1 : 0;
}

int SetForegroundWindow(void *hwnd)
{
  Window w = (Window)(uintptr_t)hwnd;
  pthread_mutex_lock(&lock);
  if (display())
  {
    XRaiseWindow(dpy, w);
    XSetInputFocus(dpy, w, RevertToParent, CurrentTime);
    XSync(dpy, False);
  }
  pthread_mutex_unlock(&lock);
  return dpy != NULL;
}

/* Mono's Region.GetHrgn hands out a libgdiplus region: its scans become the window's X shape. */
typedef struct { float x, y, w, h; } RectF;
int GdipCreateMatrix(void **matrix);
int GdipDeleteMatrix(void *matrix);
int GdipGetRegionScansCount(void *region, unsigned *count, void *matrix);
int GdipGetRegionScans(void *region, RectF *rects, int *count, void *matrix);
int GdipDeleteRegion(void *region);

int SetWindowRgn(void *hwnd, void *rgn, int redraw)
{
  void *m = NULL;
  unsigned n = 0;
  int count = 0;
  if (!rgn || GdipCreateMatrix(&m) || GdipGetRegionScansCount(rgn, &n, m)) return 0;
  RectF *f = calloc(n + 1, sizeof *f);
  XRectangle *r = calloc(n + 1, sizeof *r);
  count = n;
  GdipGetRegionScans(rgn, f, &count, m);
  for (int i = 0; i < count; i++)
    r[i] = (XRectangle){ (short)f[i].x, (short)f[i].y, (unsigned short)f[i].w, (unsigned short)f[i].h };
  pthread_mutex_lock(&lock);
  if (display())
  {
    /* hwnd is Mono's client window; its parent is the window X shows, unless that is the root */
    Window w = (Window)(uintptr_t)hwnd, root, parent, *children;
    unsigned nc;
    XShapeCombineRectangles(dpy, w, ShapeBounding, 0, 0, r, count, ShapeSet, Unsorted);
    if (XQueryTree(dpy, w, &root, &parent, &children, &nc))
    {
      if (children) XFree(children);
      if (parent != root) XShapeCombineRectangles(dpy, parent, ShapeBounding, 0, 0, r, count, ShapeSet, Unsorted);
    }
    XSync(dpy, False);
  }
  pthread_mutex_unlock(&lock);
  free(f);
  free(r);
  GdipDeleteMatrix(m);
  GdipDeleteRegion(rgn);
  return 1;
}

intptr_t SendMessageW(void *hwnd, unsigned msg, intptr_t wparam, intptr_t lparam) { return 0; }

int ReleaseCapture(void) { return 1; }
