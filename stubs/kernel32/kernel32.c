/* Stand-in for kernel32.dll's IsWow64Process, called by Welletec.GARVANEX.MiniDump's
 * NativeMethods (mapped by a Mono <dllmap> in Welletec.GARVANEX.MiniDump.dll.config).
 * On Linux no process runs under WOW64, so it says so and succeeds, as Windows does
 * for a native process. */
int IsWow64Process(void *process, int *wow64Process)
{
    (void)process;
    *wow64Process = 0;
    return 1;
}
