/*
 * Stands in for libhydrasdr (HydraSDR RFOne host library), built as libhydrasdr.so.0 by build.sh:
 * the hydrasdr_* functions the program imports, over one stand-in HydraSDR that streams noise and
 * a carrier. No device, no USB.
 */
#define PREFIX hydrasdr_
#define FREQUENCY_T uint64_t
#define SERIAL 0x5E1F0A0C0000D7A5ull
#define STANDS_FOR "HydraSDR"
#include "airspy-family.h"
