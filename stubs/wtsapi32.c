/* Stand-in for wtsapi32.dll on Linux, loaded by Mono as libwtsapi32.so: registering for session
   notifications, and its undoing, succeed. */
int WTSRegisterSessionNotification(void *hwnd, unsigned int flags)
{
    return 1;
}

int WTSUnRegisterSessionNotification(void *hwnd)
{
    return 1;
}
