/* Stand-in for Windows' kernel32, which this machine lacks. It exports the five calls that
   src/Native.cs declares and forwards each one to the managed stand-in device
   (stubs/StandInDevice.cs). The managed side hands back a Win32 error code, which goes into errno:
   on Linux a DllImport with SetLastError reads errno, so Marshal.GetLastWin32Error() sees it. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <unistd.h>

typedef int (*create_fn)(const char *name, intptr_t handle);
typedef int (*write_fn)(intptr_t handle, const uint8_t *buffer, int count, int *written);
typedef int (*read_fn)(intptr_t handle, void *buffer, int count, int *read, void *overlapped);
typedef int (*result_fn)(intptr_t handle, void *overlapped, int *transferred, int wait);
typedef int (*cancel_fn)(intptr_t handle);

static create_fn create_device;
static write_fn write_device;
static read_fn read_device;
static result_fn result_device;
static cancel_fn cancel_device;

void StandInRegister(create_fn create, write_fn write, read_fn read, result_fn result, cancel_fn cancel)
{
    create_device = create;
    write_device = write;
    read_device = read;
    result_device = result;
    cancel_device = cancel;
}

static int finish(int error)
{
    errno = error;
    return error == 0;
}

/* Each handle is a real descriptor on /dev/null, so that SafeFileHandle can close it. */
intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security,
                    uint32_t disposition, uint32_t flags, void *template_file)
{
    int fd = create_device != NULL ? open("/dev/null", O_RDWR) : -1;
    int error = fd < 0 ? 2 : create_device(name, fd);
    if (error != 0 && fd >= 0)
    {
        close(fd);
        fd = -1;
    }
    errno = error;
    return fd;
}

int WriteFile(intptr_t handle, const uint8_t *buffer, int count, int *written, void *overlapped)
{
    return finish(write_device(handle, buffer, count, written));
}

int ReadFile(intptr_t handle, void *buffer, int count, int *read, void *overlapped)
{
    return finish(read_device(handle, buffer, count, read, overlapped));
}

int GetOverlappedResult(intptr_t handle, void *overlapped, int *transferred, int wait)
{
    return finish(result_device(handle, overlapped, transferred, wait));
}

int CancelIo(intptr_t handle)
{
    return finish(cancel_device(handle));
}
