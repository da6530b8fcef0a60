/* Stand-in for NtQueryInformationFile of the Windows kernel (ntdll.dll), built as libntdll.so so
 * that Mono finds it for "ntdll.dll". Only FileInternalInformation is answered: the file's inode,
 * from fstat on the handle (under Mono a file handle is its descriptor). */
#include <stdint.h>
#include <sys/stat.h>

#define FILE_INTERNAL_INFORMATION_CLASS 6
#define STATUS_SUCCESS 0x00000000u
#define STATUS_INVALID_PARAMETER 0xC000000Du
#define STATUS_INFO_LENGTH_MISMATCH 0xC0000004u

typedef struct {
    intptr_t status;
    uintptr_t information;
} io_status_block;

uint32_t NtQueryInformationFile(intptr_t handle, io_status_block *status_block, void *information,
                                uint32_t length, int information_class)
{
    struct stat st;
    if (information_class != FILE_INTERNAL_INFORMATION_CLASS || fstat((int)handle, &st) != 0)
        return STATUS_INVALID_PARAMETER;
    if (length < sizeof(int64_t))
        return STATUS_INFO_LENGTH_MISMATCH;
    *(int64_t *)information = (int64_t)st.st_ino;
    status_block->status = STATUS_SUCCESS;
    status_block->information = sizeof(int64_t);
    return STATUS_SUCCESS;
}
