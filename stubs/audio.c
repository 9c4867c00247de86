/* Stand-in for the audio helper BB2Audio.exe, which sets the game's audio level; this machine has no
   game audio to set. Built with gcc as build/BB2Audio.exe. The launcher starts it as
   BB2Audio.exe PID VOLUME-FILE BB2-PATH --watch. While process PID lives it reads the volume file
   every second and prints each new volume it would give that process; it ends with the process. */
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    if (argc < 3) { fprintf(stderr, "usage: BB2Audio.exe PID VOLUME-FILE BB2-PATH --watch\n"); return 2; }
    pid_t pid = (pid_t)atoi(argv[1]);
    int last = -1;
    while (kill(pid, 0) == 0) {
        FILE *file = fopen(argv[2], "r");
        int volume;
        if (file) {
            if (fscanf(file, "%d", &volume) == 1 && volume >= 0 && volume <= 100 && volume != last) {
                printf("BB2Audio: volume %d%% for process %d\n", volume, (int)pid);
                fflush(stdout);
                last = volume;
            }
            fclose(file);
        }
        sleep(1);
    }
    return 0;
}
