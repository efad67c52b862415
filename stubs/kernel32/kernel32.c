/* Stand-in for the kernel32 volume calls that Installer.exe makes, for running it under Mono on Linux
 * (Installer.exe.config maps kernel32.dll onto this libkernel32.so).
 * The volumes are the Win32_Volume instance files of the machine folder named by STUB_MACHINE,
 * in file-name order, each with "Property=Value" lines: DeviceID, Label, FileSystem, DriveType, DriveLetter.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_NO_MORE_FILES  18
#define ERROR_MORE_DATA      234

static uint32_t last_error;
static int volume_cursor;

static int fail(uint32_t error) { last_error = error; return 0; }

static int by_name(const struct dirent **a, const struct dirent **b) { return strcmp((*a)->d_name, (*b)->d_name); }

/* path of the n-th volume file; 0 when there is none */
static int volume_file(int n, char *path, size_t size)
{
    struct dirent **names;
    char folder[4096];
    int count, i, found = 0, seen = 0;

    snprintf(folder, sizeof folder, "%s/Win32_Volume", getenv("STUB_MACHINE") ? getenv("STUB_MACHINE") : ".");
    if ((count = scandir(folder, &names, NULL, by_name)) < 0)
        return 0;
    for (i = 0; i < count; i++) {
        if (names[i]->d_name[0] != '.' && seen++ == n) {
            snprintf(path, size, "%s/%s", folder, names[i]->d_name);
            found = 1;
        }
        free(names[i]);
    }
    free(names);
    return found;
}

/* a property's value; empty when the line isn't there */
static int get(const char *file, const char *key, char *value, size_t size)
{
    char line[4096];
    size_t length = strlen(key);
    FILE *f = fopen(file, "r");

    value[0] = 0;
    while (f && fgets(line, sizeof line, f)) {
        if (strncmp(line, key, length) == 0 && line[length] == '=') {
            line[strcspn(line, "\r\n")] = 0;
            snprintf(value, size, "%s", line + length + 1);
        }
    }
    if (f)
        fclose(f);
    return value[0] != 0;
}

/* rewrites the file with key=value in place of the old line; a NULL value takes the line away */
static int put(const char *file, const char *key, const char *value)
{
    char line[4096], rest[65536] = "";
    size_t length = strlen(key), used = 0;
    FILE *f = fopen(file, "r");

    while (f && fgets(line, sizeof line, f)) {
        if (!(strncmp(line, key, length) == 0 && line[length] == '='))
            used += snprintf(rest + used, sizeof rest - used, "%s", line);
    }
    if (f)
        fclose(f);
    if (!(f = fopen(file, "w")))
        return fail(ERROR_FILE_NOT_FOUND);
    fputs(rest, f);
    if (value)
        fprintf(f, "%s=%s\n", key, value);
    fclose(f);
    return 1;
}

/* the volume file whose DeviceID, or drive letter root "X:\", is root */
static int find_volume(const char *root, char *path, size_t size)
{
    char value[4096];
    int n;

    for (n = 0; root && volume_file(n, path, size); n++) {
        if (get(path, "DeviceID", value, sizeof value) && strcmp(value, root) == 0)
            return 1;
        if (get(path, "DriveLetter", value, sizeof value) && strlen(root) == 3 && strncmp(value, root, 2) == 0 && root[2] == '\\')
            return 1;
    }
    return fail(ERROR_FILE_NOT_FOUND);
}

static void *next_volume(char *name, uint32_t size)
{
    char path[4096];

    if (!volume_file(volume_cursor, path, sizeof path))
        return fail(ERROR_NO_MORE_FILES), (void *)-1;
    get(path, "DeviceID", name, size);
    return (void *)1;
}

void *FindFirstVolume(char *name, uint32_t size)
{
    volume_cursor = 0;
    return next_volume(name, size);
}

int FindNextVolume(void *handle, char *name, uint32_t size)
{
    volume_cursor++;
    return next_volume(name, size) != (void *)-1;
}

int FindVolumeClose(void *handle) { return 1; }

int GetVolumeInformation(const char *root, char *label, int label_size, void *serial, void *max_length,
                         void *flags, char *file_system, int file_system_size)
{
    char path[4096];

    if (!find_volume(root, path, sizeof path))
        return 0;
    get(path, "Label", label, label_size);
    get(path, "FileSystem", file_system, file_system_size);
    return 1;
}

unsigned GetDriveType(const char *root)
{
    char path[4096], type[16];

    return find_volume(root, path, sizeof path) && get(path, "DriveType", type, sizeof type) ? atoi(type) : 1;
}

int SetVolumeLabel(const char *root, const char *label)
{
    char path[4096];

    return find_volume(root, path, sizeof path) && put(path, "Label", label);
}

/* a mount point "X:\" gives the volume that drive letter; a folder is taken as it is */
int SetVolumeMountPoint(const char *mount_point, const char *volume)
{
    char path[4096], letter[3] = { mount_point[0], ':', 0 };

    if (!find_volume(volume, path, sizeof path))
        return 0;
    return strlen(mount_point) == 3 && strcmp(mount_point + 1, ":\\") == 0 ? put(path, "DriveLetter", letter) : 1;
}

int DeleteVolumeMountPoint(const char *mount_point)
{
    char path[4096];

    if (strlen(mount_point) == 3 && strcmp(mount_point + 1, ":\\") == 0)
        return find_volume(mount_point, path, sizeof path) && put(path, "DriveLetter", NULL);
    return 1;
}

uint32_t GetLastError(void) { return last_error; }

int GetLogicalDrives(void)
{
    char path[4096], letter[8];
    int n, drives = 0;

    for (n = 0; volume_file(n, path, sizeof path); n++) {
        if (get(path, "DriveLetter", letter, sizeof letter))
            drives |= 1 << ((letter[0] & 0x1f) - 1);
    }
    return drives;
}

/* UTF-16 in and out: the volume's drive letter root "X:\", each name ended by a null and the list by another */
int GetVolumePathNamesForVolumeNameW(const uint16_t *volume, uint16_t *names, uint32_t size, uint32_t *returned)
{
    char name[4096], path[4096], letter[8];
    size_t i;

    for (i = 0; i < sizeof name - 1 && volume[i]; i++)
        name[i] = (char)volume[i];
    name[i] = 0;
    if (!find_volume(name, path, sizeof path))
        return 0;
    *returned = get(path, "DriveLetter", letter, sizeof letter) ? 5 : 1;
    if (size < *returned)
        return fail(ERROR_MORE_DATA);
    names[0] = 0;
    if (*returned == 5) {
        names[0] = letter[0], names[1] = ':', names[2] = '\\', names[3] = 0, names[4] = 0;
    }
    return 1;
}
