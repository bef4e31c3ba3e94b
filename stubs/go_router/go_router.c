/* Stand-in for the native renderer library go_router (built with cc by stubs/go_router/go_router.csproj). */
int go_router_abi_version(void) { return 6; }
