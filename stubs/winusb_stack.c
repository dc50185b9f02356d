/*
 * Stand-in for Windows' USB stack: the kernel32, setupapi and winusb calls that WinUsbDevice and
 * WinUsbInterface make, for running them under Mono against the module stand-in
 * (torridon_module.py --usb DIR). Built once per library, as libkernel32.dll.so (-DKERNEL32),
 * libsetupapi.dll.so (-DSETUPAPI) and libwinusb.dll.so (-DWINUSB), which Mono finds on
 * LD_LIBRARY_PATH for its DllImports of kernel32.dll, setupapi.dll and winusb.dll.
 *
 * The devices present are the sockets in the folder that the setting TORRIDON_USB_DIR (an
 * environment variable) names. A device path keeps Windows' form,
 * \\?\usb#vid_16d0&pid_0449#<serial>#{interface guid}, with the socket's name after "usb#".
 * A handle is the connected socket; each packet on a pipe is one message on it. On connecting,
 * the device first sends its endpoints: a count, then address, type and packet size (2 bytes,
 * little-endian) for each.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

/* Windows error codes, left in errno, which Mono reads for GetLastWin32Error */
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_SEM_TIMEOUT 121
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_DEVICE_NOT_CONNECTED 1167

static inline const char *usb_dir(void)
{
    const char *dir = getenv("TORRIDON_USB_DIR");
    return dir ? dir : "";
}

#ifdef SETUPAPI
#include <dirent.h>

#define MAX_DEVICES 32

typedef struct {
    uint32_t cbSize;
    GUID InterfaceClassGuid;
    uint32_t Flags;
    uintptr_t Reserved;
} SP_DEVICE_INTERFACE_DATA;

typedef struct {
    GUID guid;
    unsigned count;
    char names[MAX_DEVICES][256];
} DEVICE_LIST;

/* The devices present now: the "vid_..." sockets in the folder */
void *SetupDiGetClassDevsW(const GUID *guid, const WCHAR *enumerator, void *parent, uint32_t flags)
{
    DEVICE_LIST *list = calloc(1, sizeof *list);
    DIR *dir = opendir(usb_dir());
    struct dirent *entry;
    list->guid = *guid;
    while (dir && (entry = readdir(dir)) && list->count < MAX_DEVICES)
        if (strncmp(entry->d_name, "vid_", 4) == 0)
            snprintf(list->names[list->count++], sizeof list->names[0], "%s", entry->d_name);
    if (dir)
        closedir(dir);
    return list;
}

BOOL SetupDiEnumDeviceInterfaces(void *set, void *info, const GUID *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    DEVICE_LIST *list = set;
    if (data->cbSize != sizeof *data) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (index >= list->count || memcmp(guid, &list->guid, sizeof *guid) != 0) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    data->InterfaceClassGuid = *guid;
    data->Flags = 1; /* SPINT_ACTIVE */
    data->Reserved = index;
    return 1;
}

/* SP_DEVICE_INTERFACE_DETAIL_DATA_W: a DWORD cbSize, then the path in UTF-16 */
BOOL SetupDiGetDeviceInterfaceDetailW(void *set, SP_DEVICE_INTERFACE_DATA *data, void *detail, uint32_t size, uint32_t *required, void *info)
{
    DEVICE_LIST *list = set;
    const GUID *g = &list->guid;
    char path[256];
    int length = snprintf(path, sizeof path,
        "\\\\?\\usb#%s#{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}", list->names[data->Reserved],
        g->Data1, g->Data2, g->Data3, g->Data4[0], g->Data4[1], g->Data4[2], g->Data4[3],
        g->Data4[4], g->Data4[5], g->Data4[6], g->Data4[7]);
    uint32_t need = 4 + 2 * (length + 1);
    if (required)
        *required = need;
    if (!detail || size < need) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    if (*(uint32_t *)detail != (sizeof(void *) == 8 ? 8 : 6)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    WCHAR *text = (WCHAR *)((char *)detail + 4);
    for (int i = 0; i <= length; i++)
        text[i] = (unsigned char)path[i];
    return 1;
}

BOOL SetupDiDestroyDeviceInfoList(void *set)
{
    free(set);
    return 1;
}
#endif

#ifdef KERNEL32
#include <sys/un.h>

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

/* Opens a device path by connecting to its socket; a device held elsewhere refuses */
void *CreateFileW(const WCHAR *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template_file)
{
    char path[256];
    int i;
    for (i = 0; name[i] && i < (int)sizeof path - 1; i++)
        path[i] = (char)name[i];
    path[i] = 0;
    char *start = strstr(path, "usb#"), *end = strrchr(path, '#');
    if (!start || end <= start + 4) {
        errno = ERROR_FILE_NOT_FOUND;
        return INVALID_HANDLE_VALUE;
    }
    *end = 0;
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    snprintf(address.sun_path, sizeof address.sun_path, "%s/%s", usb_dir(), start + 4);
    int fd = socket(AF_UNIX, SOCK_SEQPACKET | SOCK_CLOEXEC, 0);
    if (fd < 0 || connect(fd, (struct sockaddr *)&address, sizeof address) < 0) {
        int missing = errno == ENOENT;
        if (fd >= 0)
            close(fd);
        errno = missing ? ERROR_FILE_NOT_FOUND : ERROR_ACCESS_DENIED;
        return INVALID_HANDLE_VALUE;
    }
    return (void *)(intptr_t)fd;
}

BOOL CloseHandle(void *handle)
{
    return close((int)(intptr_t)handle) == 0;
}
#endif

#ifdef WINUSB
#include <poll.h>

#define MAX_PIPES 16
#define PIPE_TRANSFER_TIMEOUT 0x03

typedef struct {
    uint8_t Length, DescriptorType, InterfaceNumber, AlternateSetting, NumEndpoints,
        InterfaceClass, InterfaceSubClass, InterfaceProtocol, Interface;
} USB_INTERFACE_DESCRIPTOR;

typedef struct {
    int PipeType;
    uint8_t PipeId;
    uint16_t MaximumPacketSize;
    uint8_t Interval;
} WINUSB_PIPE_INFORMATION;

typedef struct {
    int fd;
    unsigned count;
    WINUSB_PIPE_INFORMATION pipes[MAX_PIPES];
    uint32_t timeout[256]; /* ms by pipe id; 0 waits for ever */
} INTERFACE;

BOOL WinUsb_Initialize(void *device, void **handle)
{
    int fd = (int)(intptr_t)device;
    uint8_t d[1 + 4 * MAX_PIPES];
    struct pollfd p = { fd, POLLIN, 0 };
    ssize_t n = poll(&p, 1, 2000) == 1 ? recv(fd, d, sizeof d, 0) : -1;
    if (n < 1 || n < 1 + 4 * d[0] || d[0] > MAX_PIPES) {
        errno = ERROR_DEVICE_NOT_CONNECTED;
        return 0;
    }
    INTERFACE *i = calloc(1, sizeof *i);
    i->fd = fd;
    i->count = d[0];
    for (unsigned k = 0; k < i->count; k++) {
        i->pipes[k].PipeId = d[1 + 4 * k];
        i->pipes[k].PipeType = d[2 + 4 * k];
        i->pipes[k].MaximumPacketSize = d[3 + 4 * k] | d[4 + 4 * k] << 8;
    }
    *handle = i;
    return 1;
}

BOOL WinUsb_QueryInterfaceSettings(void *handle, uint8_t alternate, USB_INTERFACE_DESCRIPTOR *descriptor)
{
    INTERFACE *i = handle;
    if (alternate != 0) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    memset(descriptor, 0, sizeof *descriptor);
    descriptor->Length = 9;
    descriptor->DescriptorType = 4; /* interface */
    descriptor->NumEndpoints = i->count;
    descriptor->InterfaceClass = 0xFF; /* vendor specific */
    return 1;
}

BOOL WinUsb_QueryPipe(void *handle, uint8_t alternate, uint8_t index, WINUSB_PIPE_INFORMATION *pipe)
{
    INTERFACE *i = handle;
    if (alternate != 0 || index >= i->count) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    *pipe = i->pipes[index];
    return 1;
}

BOOL WinUsb_SetPipePolicy(void *handle, uint8_t pipe, uint32_t policy, uint32_t length, void *value)
{
    INTERFACE *i = handle;
    if (policy == PIPE_TRANSFER_TIMEOUT && length == 4)
        i->timeout[pipe] = *(uint32_t *)value;
    return 1;
}

BOOL WinUsb_WritePipe(void *handle, uint8_t pipe, const uint8_t *buffer, uint32_t length, uint32_t *transferred, void *overlapped)
{
    INTERFACE *i = handle;
    ssize_t n = send(i->fd, buffer, length, MSG_NOSIGNAL);
    *transferred = n < 0 ? 0 : (uint32_t)n;
    if (n < 0) {
        errno = ERROR_DEVICE_NOT_CONNECTED;
        return 0;
    }
    return 1;
}

BOOL WinUsb_ReadPipe(void *handle, uint8_t pipe, uint8_t *buffer, uint32_t length, uint32_t *transferred, void *overlapped)
{
    INTERFACE *i = handle;
    struct pollfd p = { i->fd, POLLIN, 0 };
    *transferred = 0;
    if (poll(&p, 1, i->timeout[pipe] ? (int)i->timeout[pipe] : -1) != 1) {
        errno = ERROR_SEM_TIMEOUT;
        return 0;
    }
    ssize_t n = recv(i->fd, buffer, length, 0);
    if (n <= 0) { /* the device has gone */
        errno = ERROR_DEVICE_NOT_CONNECTED;
        return 0;
    }
    *transferred = (uint32_t)n;
    return 1;
}

BOOL WinUsb_Free(void *handle)
{
    free(handle);
    return 1;
}
#endif
