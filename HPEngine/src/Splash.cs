using System;
using SDL;
using static SDL.SDL3;

namespace HPEngine
{
    // Startup image: a bitmap shown in a borderless window and presented
    // before the slow startup work runs, closed once startup is done.
    static class Splash
    {
        static unsafe SDL_Window* _window;  // the splash window, kept open until Close()

        public static unsafe void Show(string bmpPath) // throws
        {
            if (!SDL_Init(SDL_InitFlags.SDL_INIT_VIDEO))
                throw new InvalidOperationException($"splash: {SDL_GetError()}");
            // SDL video must be up before a bitmap window can be created.
            SDL_Surface* img = SDL_LoadBMP(bmpPath);
            if (img == null)
                throw new InvalidOperationException(
                    $"splash: LoadFileToBitmap failed for '{bmpPath}': {SDL_GetError()}");
            try
            {
                int iw = img->w, ih = img->h;
                // native size, centered on the primary display
                _window = SDL_CreateWindow("ZALMERA", iw, ih,
                                            SDL_WindowFlags.SDL_WINDOW_HIDDEN | SDL_WindowFlags.SDL_WINDOW_BORDERLESS | SDL_WindowFlags.SDL_WINDOW_UTILITY);
                if (_window == null)
                    throw new InvalidOperationException($"splash: {SDL_GetError()}");
                SDL_Rect bounds;
                if (!SDL_GetDisplayBounds(SDL_GetPrimaryDisplay(), &bounds))
                    throw new InvalidOperationException($"splash: {SDL_GetError()}");
                // Example: on a 1920-wide display, a 640-wide image sits at x 640.
                SDL_SetWindowPosition(_window, bounds.x + (bounds.w - iw) / 2, bounds.y + (bounds.h - ih) / 2);
                SDL_SetWindowAlwaysOnTop(_window, true);  // brought to the front when shown
                SDL_ShowWindow(_window);
                SDL_SetWindowAlwaysOnTop(_window, false); // ...and released right after
                // First present: blit the image to the window surface and show it.
                SDL_Surface* dst = SDL_GetWindowSurface(_window);
                if (dst == null || !SDL_BlitSurface(img, null, dst, null) ||
                    !SDL_UpdateWindowSurface(_window))
                    throw new InvalidOperationException($"splash: {SDL_GetError()}");
                // Pumping events lets the window appear and draw before startup work blocks the
                // thread.
                SDL_PumpEvents();
            }
            finally { SDL_DestroySurface(img); }
            // _window stays alive for Close()
        }

        public static unsafe void Close()
        {
            // Calling Close a second time, or without Show, returns at once.
            if (_window == null) return;
            SDL_DestroyWindow(_window);
            _window = null;
            // Pumping events lets the window's removal be processed while startup continues.
            SDL_PumpEvents();
        }
    }
}
