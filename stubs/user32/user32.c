/* Stand-in for Windows' user32.dll: only EnableWindow, which OperatorDialogs calls to keep the
   Operator's bar usable while one of its questions is open. Mono finds it as libuser32.so; the
   windows here are Mono's own, so there is nothing to enable, and it answers that the window was
   not disabled. */
int EnableWindow(void *window, int enable)
{
    (void)window;
    (void)enable;
    return 0;
}
