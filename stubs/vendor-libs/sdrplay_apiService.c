/*
 * Stands in for SDRplay's API service (sdrplay_apiService), built by build.sh beside the API
 * library's stand-in. The real service owns the RSPs and the library talks to it; this one only
 * runs, under the service's name, until it is stopped, so that the program's check for the
 * service (a process of that name) and the library stand-in's (the same) find it.
 */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
