/* Stand-in for the Windows COM library ole32.dll: the one export the service calls at start,
   CoInitializeSecurity. This machine has no COM runtime and no DCOM security to set up, so the
   call has nothing to configure and answers S_OK, as Windows does on a first call in a process.
   Built as libole32.so, the name Mono's DllImport probing finds for "ole32.dll". */
int CoInitializeSecurity(void *security_descriptor, int auth_services, void *services, void *reserved1,
                         int authn_level, int imp_level, void *auth_list, int capabilities, void *reserved3)
{
    (void)security_descriptor; (void)auth_services; (void)services; (void)reserved1; (void)authn_level;
    (void)imp_level; (void)auth_list; (void)capabilities; (void)reserved3;
    return 0; /* S_OK */
}
