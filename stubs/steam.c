/*
 * Stand-in for the game launcher (a program named steam with logs/ beside it). Every start appends
 * its arguments to logs/stand-in.txt. -shutdown ends the running instance of this folder; any other
 * start stays until then, or exits at once when this folder's instance already runs.
 */
#include <fcntl.h>
#include <libgen.h>
#include <limits.h>
#include <signal.h>
#include <stdio.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char self[PATH_MAX] = "", logs[PATH_MAX + 16], path[PATH_MAX + 32];
    ssize_t length = readlink("/proc/self/exe", self, sizeof self - 1);
    FILE *file;
    int lock, i, pid = 0;
    self[length > 0 ? length : 0] = 0;
    snprintf(logs, sizeof logs, "%s/logs", dirname(self));
    mkdir(logs, 0755);
    snprintf(path, sizeof path, "%s/stand-in.txt", logs);
    if ((file = fopen(path, "a"))) {
        for (i = 1; i < argc; i++) fprintf(file, "%s%s", i > 1 ? " " : "", argv[i]);
        fputs("\n", file);
        fclose(file);
    }
    snprintf(path, sizeof path, "%s/stand-in.pid", logs);
    if (argc > 1 && strcmp(argv[1], "-shutdown") == 0) {
        if ((file = fopen(path, "r"))) {
            if (fscanf(file, "%d", &pid) == 1 && pid > 0) kill(pid, SIGTERM);
            fclose(file);
        }
        return 0;
    }
    /* The lock on the pid file is held for the whole run: a second start fails to take it. */
    lock = open(path, O_RDWR | O_CREAT, 0644);
    if (lock < 0 || flock(lock, LOCK_EX | LOCK_NB) != 0) return 0;
    if (ftruncate(lock, 0) == 0) dprintf(lock, "%d\n", getpid());
    /* Like a launcher started from a shell, it keeps none of its starter's streams open. */
    for (i = 0; i < 3; i++) dup2(open("/dev/null", O_RDWR), i);
    for (;;) pause();
}
