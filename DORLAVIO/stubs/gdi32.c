/*
 * Stand-in for Windows' gdi32.dll GetPixel, which the slice editor calls on every mouse move over
 * its design panel. Under Mono gdi32.dll maps to libgdiplus, which lacks it; DORLAVIO.SkinEditor.dll.config
 * maps it here instead. It returns the colour on the X screen under the pointer, laid out as a
 * COLORREF (0x00BBGGRR), or CLR_INVALID when there is no display.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>

unsigned int GetPixel(void *hdc, int x, int y)
{
	static Display *display;
	Window root, child;
	int rx, ry, wx, wy;
	unsigned int mask;
	XImage *image;
	XColor color;

	if (!display && !(display = XOpenDisplay(NULL)))
		return 0xFFFFFFFF;
	root = DefaultRootWindow(display);
	XQueryPointer(display, root, &root, &child, &rx, &ry, &wx, &wy, &mask);
	image = XGetImage(display, root, rx, ry, 1, 1, AllPlanes, ZPixmap);
	if (!image)
		return 0xFFFFFFFF;
	color.pixel = XGetPixel(image, 0, 0);
	XDestroyImage(image);
	XQueryColor(display, DefaultColormap(display, DefaultScreen(display)), &color);
	return (color.red >> 8) | (color.green & 0xFF00) | ((unsigned int)(color.blue & 0xFF00) << 8);
}
