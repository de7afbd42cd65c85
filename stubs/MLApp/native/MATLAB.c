/* Stands in for the MATLAB program, a host program that is not here: the process named MATLAB (after its executable,
 * as Signal Studio finds it) that the launcher MATLAB/matlab starts. It runs the MATLAB session, MATLAB/bin/session
 * beside it (GNU Octave), with its arguments and lives as long as the session does; it leaves its caller's standard
 * streams, as a program with its own window does. */
#include <fcntl.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char self[PATH_MAX], session[PATH_MAX + 16];
    ssize_t n = readlink("/proc/self/exe", self, sizeof(self) - 1);
    if (n <= 0)
    {
        perror("MATLAB");
        return 1;
    }

    self[n] = 0;
    *strrchr(self, '/') = 0;
    snprintf(session, sizeof(session), "%s/session", self);

    int null = open("/dev/null", O_RDWR);
    if (null >= 0)
    {
        dup2(null, 0);
        dup2(null, 1);
        dup2(null, 2);
        if (null > 2)
        {
            close(null);
        }
    }

    char **args = calloc((size_t)argc + 2, sizeof(char *));
    args[0] = "sh";
    args[1] = session;
    for (int i = 1; i < argc; i++)
    {
        args[i + 1] = argv[i];
    }

    pid_t child = fork();
    if (child < 0)
    {
        return 1;
    }

    if (child == 0)
    {
        execv("/bin/sh", args);
        _exit(127);
    }

    int status = 0;
    while (waitpid(child, &status, 0) < 0)
    {
    }

    return WIFEXITED(status) ? WEXITSTATUS(status) : 1;
}
