/* Stand-in for Windows' kernel32 SetSystemTime, mapped by the dllmap in FruitSync's App.config:
   it answers success and leaves this machine's clock alone. */
int SetSystemTime(const void *systemtime)
{
    (void)systemtime;
    return 1;
}
