/* Stand-in for the host editor's prebuilt third-party library (libunityexternal.a). */
int ExternalVersion(void) { return 1; }
