// Stand-in for Windows Comdlg32.dll (the open-file dialog): GetOpenFileName answers the file the
// player names (--pick FILE) as if the user had chosen it, and is cancelled when none is named.
#include <string.h>

// OPENFILENAME as BraneRex.IO.OpenFileDlg lays it out (strings UTF-8 off Windows).
typedef struct
{
    int structSize; void *dlgOwner, *instance; char *filter, *customFilter; int maxCustFilter, filterIndex;
    char *file; int maxFile; char *fileTitle; int maxFileTitle; char *initialDir, *title; int flags;
    short fileOffset, fileExtension; char *defExt; void *custData, *hook; char *templateName;
    void *reservedPtr; int reservedInt, flagsEx;
} OpenFileName;

static char picked[4096];

void SetPickedFile(const char *path)
{
    strncpy(picked, path ? path : "", sizeof picked - 1);
}

int GetOpenFileName(OpenFileName *ofn)
{
    size_t n = strlen(picked);
    if (n == 0 || ofn->file == NULL || n >= (size_t)ofn->maxFile) return 0;
    memcpy(ofn->file, picked, n + 1);
    return 1;
}
