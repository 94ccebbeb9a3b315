/* Stand-in for the protect tool's runtime library that SecurityBuild copies into the build. */
static const unsigned char key = 0x5A;
void UnprotectBuffer(unsigned char *buf, unsigned long n) { while (n--) buf[n] ^= key; }
