/* Stand-in for the game client Psobb-Melvetor.exe, which this machine can't run. Built with gcc as
   build/Client/Psobb-Melvetor.exe so that the launcher finds it by that process name. It prints its
   arguments and working folder, then stays until it is ended, as the game stays until the player
   quits. */
#include <limits.h>
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char folder[PATH_MAX];
    for (int i = 0; i < argc; i++) printf("argument %d: %s\n", i, argv[i]);
    printf("working folder: %s\n", getcwd(folder, sizeof folder) ? folder : "?");
    fflush(stdout);
    for (;;) pause();
}
