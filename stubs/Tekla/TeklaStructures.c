/* STAND-IN for the Tekla Structures program. Not Tekla Structures: it only stays running with the
 * model folder it was started on, so FabConnector's TeklaLink finds a running Tekla (and its bin
 * folder and version) and the Open API stand-in beside it (Tekla.Structures.Model.dll) reads the
 * open model, <Name>.db1 in that folder.
 *
 *   stubs/Tekla/2024.0/bin/TeklaStructures <model folder>
 */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    if (argc < 2) {
        fprintf(stderr, "usage: %s <model folder>\n", argv[0]);
        return 2;
    }
    /* The open model is the working folder: the API stand-in reads it from /proc/<pid>/cwd. */
    if (chdir(argv[1]) != 0) {
        perror(argv[1]);
        return 1;
    }
    printf("Tekla Structures stand-in: model folder %s open\n", argv[1]);
    fflush(stdout);
    for (;;)
        pause();
}
