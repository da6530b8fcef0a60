/* Stand-in for NtQueryInformationFile of the Windows kernel (ntdll.dll), built as libntdll.so so
 * that Mono finds it for "ntdll.dll". Only FileInternalInformation is answered: the file's index
 * number, from statx on the handle (under Mono a file handle is its descriptor). As on NTFS, where
 * the high 16 bits are a sequence number that changes when a record is reused, the inode fills the
 * low 48 bits and a value taken from the file's birth time the high 16 bits, so that a new file
 * that gets a freed inode gets a new id. Without a birth time the inode alone is the id. */
#define _GNU_SOURCE
#include <fcntl.h>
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
    struct statx st;
    if (information_class != FILE_INTERNAL_INFORMATION_CLASS ||
        statx((int)handle, "", AT_EMPTY_PATH, STATX_INO | STATX_BTIME, &st) != 0)
        return STATUS_INVALID_PARAMETER;
    if (length < sizeof(int64_t))
        return STATUS_INFO_LENGTH_MISMATCH;
    uint64_t id = st.stx_ino & 0xFFFFFFFFFFFFull;
    if (st.stx_mask & STATX_BTIME) {
        uint64_t birth = (uint64_t)st.stx_btime.tv_sec * 1000000000ull + st.stx_btime.tv_nsec;
        uint16_t sequence = (uint16_t)(birth ^ (birth >> 16) ^ (birth >> 32) ^ (birth >> 48));
        id |= (uint64_t)sequence << 48;
    }
    *(int64_t *)information = (int64_t)id;
    status_block->status = STATUS_SUCCESS;
    status_block->information = sizeof(int64_t);
    return STATUS_SUCCESS;
}
