/*
 * Stands in for libairspy (Airspy R2 / Mini host library), built as libairspy.so.0 by build.sh:
 * the airspy_* functions the program imports, over one stand-in Airspy that streams noise and a
 * carrier. No device, no USB.
 */
#define PREFIX airspy_
#define FREQUENCY_T uint32_t
#define SERIAL 0x5E1F0A0C00000A15ull
#define STANDS_FOR "Airspy"
#include "airspy-family.h"
