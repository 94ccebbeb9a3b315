/* Stand-in for the host editor's prebuilt engine runtime (libunityruntime.a) and, built
   as a shared library with -g, for the engine's symbol files (libunity.dbg.so / .sym.so). */
static int registered;
int ExternalVersion(void);
void RegisterClass(const char *name) { if (name) registered++; }
int RegisteredClassCount(void) { return registered; }
int EngineVersion(void) { return ExternalVersion(); }
