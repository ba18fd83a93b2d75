/*
 * Stand-in for the Windows host, for running GarteNix on Linux only.
 *
 * GarteNix is written for Windows: it runs as a single-file image and asks kernel32 about its
 * own process and files. This program stands in for both. It embeds Mono, carries GarteNix.exe
 * appended to itself (trailer: "GNXHOST1" and the payload length as 16 decimal digits), loads
 * it from memory so Assembly.Location is empty, maps kernel32.dll to the functions below and
 * runs Main. Each function answers with what Linux reports, in the layout the C# declares.
 *
 * Handles: a file handle is a descriptor (Mono's FileStream handles are descriptors too); a
 * process handle is a pidfd; (HANDLE)-1 is the current process, as on Windows. Mono closes
 * SafeHandles through its own handle tables, which do not know the descriptors opened here, so
 * the two close calls are routed here first for those descriptors.
 *
 * Last error: with SetLastError=true, Mono reads errno after the call, so errno carries the
 * Windows error code.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/class.h>
#include <mono/metadata/loader.h>
#include <mono/metadata/mono-config.h>
#include <mono/utils/mono-error.h>

#define EXPORT __attribute__((visibility("default")))
#define CURRENT_PROCESS ((intptr_t)-1)
#define INVALID_HANDLE ((intptr_t)-1)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_TOO_MANY_OPEN_FILES 4
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define GENERIC_READ 0x80000000u
#define OPEN_EXISTING 3
#define FILE_FLAG_BACKUP_SEMANTICS 0x02000000u
#define FILE_FLAG_OPEN_REPARSE_POINT 0x00200000u
#define WAIT_OBJECT_0 0u
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu
/* 100 ns intervals from 1601-01-01 to 1970-01-01 */
#define UNIX_EPOCH_FILETIME 116444736000000000LL
#define OWNED_LIMIT 65536

static const char magic[8] = {'G', 'N', 'X', 'H', 'O', 'S', 'T', '1'};
/* Descriptors opened by CreateFileW and OpenProcess, so only those are closed here. */
static unsigned char owned[OWNED_LIMIT];

static int fail(int code) { errno = code; return 0; }

static int win32_error(int unix_error)
{
	switch (unix_error) {
	case ENOENT: return ERROR_FILE_NOT_FOUND;
	case ENOTDIR: case ENAMETOOLONG: case ELOOP: return ERROR_PATH_NOT_FOUND;
	case EMFILE: case ENFILE: return ERROR_TOO_MANY_OPEN_FILES;
	case EACCES: case EPERM: case EISDIR: return ERROR_ACCESS_DENIED;
	case EBADF: return ERROR_INVALID_HANDLE;
	case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
	case ESRCH: case EINVAL: return ERROR_INVALID_PARAMETER;
	default: return unix_error;
	}
}

static intptr_t own(int fd)
{
	if (fd >= OWNED_LIMIT) { close(fd); errno = ERROR_TOO_MANY_OPEN_FILES; return -1; }
	__atomic_store_n(&owned[fd], 1, __ATOMIC_SEQ_CST);
	return fd;
}

static int release(intptr_t handle)
{
	if (handle < 0 || handle >= OWNED_LIMIT || !__atomic_exchange_n(&owned[handle], 0, __ATOMIC_SEQ_CST)) return 0;
	close((int)handle);
	return 1;
}

static int64_t filetime(int64_t seconds, int64_t nanoseconds)
{
	return UNIX_EPOCH_FILETIME + seconds * 10000000LL + nanoseconds / 100;
}

/* UTF-8 (as Linux reports paths) to UTF-16 (as CharSet.Unicode marshals them). Returns the
 * number of UTF-16 units without the terminator; writes at most capacity units. */
static size_t utf16_from_utf8(const char *text, uint16_t *out, size_t capacity)
{
	const unsigned char *s = (const unsigned char *)text;
	size_t n = 0;
	while (*s) {
		uint32_t c = *s++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (more) c &= 0x3F >> more;
		while (more-- > 0 && (*s & 0xC0) == 0x80) c = (c << 6) | (*s++ & 0x3F);
		if (c >= 0x10000) {
			if (n + 1 < capacity) { out[n] = 0xD800 | ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 | (c & 0x3FF); }
			n += 2;
		} else {
			if (n < capacity) out[n] = (uint16_t)c;
			n++;
		}
	}
	return n;
}

static char *utf8_from_utf16(const uint16_t *text)
{
	size_t length = 0;
	while (text[length]) length++;
	char *out = malloc(length * 3 + 1), *p = out;
	if (!out) return NULL;
	for (size_t i = 0; i < length; i++) {
		uint32_t c = text[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
		if (c < 0x80) *p++ = (char)c;
		else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
		else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
	}
	*p = 0;
	return out;
}

/* The pid a process handle stands for, as the kernel reports it for the pidfd; -1 once reaped. */
static pid_t handle_pid(intptr_t handle)
{
	if (handle == CURRENT_PROCESS) return getpid();
	if (handle < 0 || handle >= OWNED_LIMIT || !owned[handle]) return -1;
	char path[64], line[128];
	snprintf(path, sizeof path, "/proc/self/fdinfo/%d", (int)handle);
	FILE *info = fopen(path, "re");
	pid_t pid = -1;
	if (!info) return -1;
	while (fgets(line, sizeof line, info))
		if (sscanf(line, "Pid: %d", &pid) == 1) break;
	fclose(info);
	return pid > 0 ? pid : -1;
}

/* A pid read before and after a /proc read names the same process throughout: a pid is only
 * reused once the process is reaped, and the pidfd then reports -1. */
static int still(intptr_t handle, pid_t pid) { return handle_pid(handle) == pid; }

EXPORT intptr_t GetCurrentProcess(void) { return CURRENT_PROCESS; }

EXPORT intptr_t OpenProcess(uint32_t access, int32_t inherit, int32_t id)
{
	(void)access;
	int fd = (int)syscall(SYS_pidfd_open, (pid_t)id, 0);
	if (fd < 0) { errno = win32_error(errno); return 0; }
	if (!inherit) fcntl(fd, F_SETFD, FD_CLOEXEC);
	intptr_t handle = own(fd);
	return handle < 0 ? 0 : handle;
}

EXPORT uint32_t WaitForSingleObject(intptr_t handle, uint32_t milliseconds)
{
	if (handle < 0 || handle >= OWNED_LIMIT || !owned[handle]) { errno = ERROR_INVALID_HANDLE; return WAIT_FAILED; }
	struct pollfd exited = {(int)handle, POLLIN, 0};
	int ready;
	do ready = poll(&exited, 1, milliseconds == INFINITE ? -1 : (int)(milliseconds > INT_MAX ? INT_MAX : milliseconds));
	while (ready < 0 && errno == EINTR);
	if (ready < 0) { errno = win32_error(errno); return WAIT_FAILED; }
	return ready ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
}

/* Full image path from /proc/<pid>/exe, in characters; size is the buffer capacity on input
 * and the length written (without the terminator) on output. */
EXPORT int32_t QueryFullProcessImageNameW(intptr_t process, uint32_t flags, uint16_t *path, uint32_t *size)
{
	if (flags != 0) return fail(ERROR_INVALID_PARAMETER);
	pid_t pid = handle_pid(process);
	if (pid < 0) return fail(ERROR_INVALID_HANDLE);
	char link[64], target[PATH_MAX + 1];
	snprintf(link, sizeof link, "/proc/%d/exe", (int)pid);
	ssize_t length = readlink(link, target, PATH_MAX);
	if (length < 0) return fail(win32_error(errno));
	target[length] = 0;
	if (!still(process, pid)) return fail(ERROR_INVALID_HANDLE);
	size_t units = utf16_from_utf8(target, path, *size);
	if (units >= *size) return fail(ERROR_INSUFFICIENT_BUFFER);
	path[units] = 0;
	*size = (uint32_t)units;
	return 1;
}

/* Boot time in nanoseconds since 1970 (wall clock less time since boot), read once: start times
 * in /proc are kept relative to boot, and Windows reports a process's creation time as a fixed
 * value for the whole life of the process. */
static int64_t boot_nanoseconds(void)
{
	static int64_t boot = -1;
	int64_t value = __atomic_load_n(&boot, __ATOMIC_ACQUIRE);
	if (value >= 0) return value;
	struct timespec wall, since;
	if (clock_gettime(CLOCK_REALTIME, &wall) < 0 || clock_gettime(CLOCK_BOOTTIME, &since) < 0) return -1;
	value = (wall.tv_sec - since.tv_sec) * 1000000000LL + (wall.tv_nsec - since.tv_nsec);
	int64_t unset = -1;
	__atomic_compare_exchange_n(&boot, &unset, value, 0, __ATOMIC_ACQ_REL, __ATOMIC_ACQUIRE);
	return __atomic_load_n(&boot, __ATOMIC_ACQUIRE);
}

EXPORT int32_t GetProcessTimes(intptr_t process, int64_t *creation, int64_t *exit, int64_t *kernel, int64_t *user)
{
	pid_t pid = handle_pid(process);
	if (pid < 0) return fail(ERROR_INVALID_HANDLE);
	char path[64], text[4096];
	snprintf(path, sizeof path, "/proc/%d/stat", (int)pid);
	int fd = open(path, O_RDONLY | O_CLOEXEC);
	if (fd < 0) return fail(win32_error(errno));
	ssize_t length = read(fd, text, sizeof text - 1);
	int error = errno;
	close(fd);
	if (length <= 0) return fail(length < 0 ? win32_error(error) : ERROR_INVALID_HANDLE);
	text[length] = 0;
	if (!still(process, pid)) return fail(ERROR_INVALID_HANDLE);
	/* Fields after the parenthesised command name: state is field 3, utime 14, stime 15,
	 * starttime 22 (clock ticks since boot). */
	char *fields = strrchr(text, ')');
	unsigned long long utime, stime, start;
	if (!fields || sscanf(fields + 2, "%*c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %llu %llu %*d %*d %*d %*d %*d %*d %llu",
		&utime, &stime, &start) != 3) return fail(ERROR_INVALID_HANDLE);
	long ticks = sysconf(_SC_CLK_TCK);
	int64_t boot = boot_nanoseconds();
	if (ticks <= 0 || boot < 0) return fail(ERROR_INVALID_HANDLE);
	int64_t started = boot + (int64_t)(start / ticks) * 1000000000LL + (int64_t)(start % ticks) * 1000000000LL / ticks;
	*creation = filetime(started / 1000000000LL, started % 1000000000LL);
	/* The exit time is not kept by Linux for a running process; Windows reports zero then too. */
	*exit = 0;
	*kernel = (int64_t)(stime * 10000000ULL / ticks);
	*user = (int64_t)(utime * 10000000ULL / ticks);
	return 1;
}

/* BY_HANDLE_FILE_INFORMATION, as the C# FileIdentity/Identity structs lay it out. */
struct file_information {
	uint32_t attributes, creation_low, creation_high, access_low, access_high, write_low, write_high;
	uint32_t volume_serial, size_high, size_low, links, index_high, index_low;
};

EXPORT int32_t GetFileInformationByHandle(intptr_t file, struct file_information *info)
{
	struct statx st;
	if (file < 0 || file > INT_MAX) return fail(ERROR_INVALID_HANDLE);
	if (statx((int)file, "", AT_EMPTY_PATH, STATX_BASIC_STATS | STATX_BTIME, &st) < 0) return fail(win32_error(errno));
	uint32_t attributes = 0;
	if (S_ISDIR(st.stx_mode)) attributes |= 0x10;          /* FILE_ATTRIBUTE_DIRECTORY */
	if (S_ISLNK(st.stx_mode)) attributes |= 0x400;         /* FILE_ATTRIBUTE_REPARSE_POINT */
	if (!(st.stx_mode & 0222)) attributes |= 0x1;          /* FILE_ATTRIBUTE_READONLY */
	if (!attributes) attributes = 0x80;                    /* FILE_ATTRIBUTE_NORMAL */
	struct statx_timestamp born = (st.stx_mask & STATX_BTIME) ? st.stx_btime : st.stx_ctime;
	int64_t created = filetime(born.tv_sec, born.tv_nsec);
	int64_t accessed = filetime(st.stx_atime.tv_sec, st.stx_atime.tv_nsec);
	int64_t written = filetime(st.stx_mtime.tv_sec, st.stx_mtime.tv_nsec);
	info->attributes = attributes;
	info->creation_low = (uint32_t)created; info->creation_high = (uint32_t)(created >> 32);
	info->access_low = (uint32_t)accessed; info->access_high = (uint32_t)(accessed >> 32);
	info->write_low = (uint32_t)written; info->write_high = (uint32_t)(written >> 32);
	info->volume_serial = (st.stx_dev_major << 20) | (st.stx_dev_minor & 0xFFFFF);
	info->size_high = (uint32_t)(st.stx_size >> 32); info->size_low = (uint32_t)st.stx_size;
	info->links = st.stx_nlink;
	info->index_high = (uint32_t)(st.stx_ino >> 32); info->index_low = (uint32_t)st.stx_ino;
	return 1;
}

/* The callers open existing files and folders for identity only (access 0) or for reading. */
EXPORT intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, intptr_t security,
	uint32_t disposition, uint32_t flags, intptr_t template_file)
{
	(void)share; (void)security; (void)template_file;
	if (!name || disposition != OPEN_EXISTING || (access & ~GENERIC_READ)) { errno = ERROR_INVALID_PARAMETER; return INVALID_HANDLE; }
	char *path = utf8_from_utf16(name);
	if (!path) { errno = ERROR_NOT_ENOUGH_MEMORY; return INVALID_HANDLE; }
	/* With FILE_FLAG_OPEN_REPARSE_POINT a link itself is opened, as O_PATH | O_NOFOLLOW does. */
	int mode = (access ? O_RDONLY : O_PATH) | O_CLOEXEC | ((flags & FILE_FLAG_OPEN_REPARSE_POINT) ? O_NOFOLLOW : 0);
	int fd = open(path, mode);
	int error = errno;
	free(path);
	if (fd < 0) { errno = win32_error(error); return INVALID_HANDLE; }
	struct stat st;
	/* Windows opens a folder only with FILE_FLAG_BACKUP_SEMANTICS. */
	if (fstat(fd, &st) < 0 || (S_ISDIR(st.st_mode) && !(flags & FILE_FLAG_BACKUP_SEMANTICS))) {
		close(fd); errno = ERROR_ACCESS_DENIED; return INVALID_HANDLE;
	}
	return own(fd);
}

/* The path of an open file as Linux names it; the return value counts characters as Windows
 * does: the length without the terminator, or the size needed with it when size is too small. */
EXPORT uint32_t GetFinalPathNameByHandleW(intptr_t file, uint16_t *path, uint32_t size, uint32_t flags)
{
	if (flags != 0) return fail(ERROR_INVALID_PARAMETER);
	if (file < 0 || file > INT_MAX) return fail(ERROR_INVALID_HANDLE);
	char link[64], target[PATH_MAX + 1];
	snprintf(link, sizeof link, "/proc/self/fd/%d", (int)file);
	ssize_t length = readlink(link, target, PATH_MAX);
	if (length < 0) return fail(errno == ENOENT ? ERROR_INVALID_HANDLE : win32_error(errno));
	target[length] = 0;
	size_t units = utf16_from_utf8(target, path, size);
	if (units >= size) return (uint32_t)(units + 1);
	path[units] = 0;
	return (uint32_t)units;
}

/* Mono's close calls for SafeFileHandle and SafeProcessHandle: descriptors opened above are
 * closed here; every other handle goes to Mono's own call (the process one takes a MonoError). */
static int32_t (*mono_file_close)(intptr_t handle, int32_t *error);
static int32_t (*mono_process_close)(intptr_t handle, MonoError *error);

static int32_t file_close(intptr_t handle, int32_t *error)
{
	if (release(handle)) { *error = 0; return 1; }
	return mono_file_close(handle, error);
}

static int32_t process_close(intptr_t handle)
{
	if (release(handle)) return 1;
	MonoError error;
	mono_error_init(&error);
	int32_t closed = mono_process_close(handle, &error);
	mono_error_cleanup(&error);
	return closed;
}

static void *route(MonoImage *image, const char *space, const char *type, const char *method, int parameters,
	const char *call, const void *target)
{
	MonoClass *owner = image ? mono_class_from_name(image, space, type) : NULL;
	MonoMethod *found = owner ? mono_class_get_method_from_name(owner, method, parameters) : NULL;
	void *original = found ? mono_lookup_internal_call(found) : NULL;
	if (!original) { fprintf(stderr, "GarteNix host: %s.%s::%s not found\n", space, type, method); exit(1); }
	mono_add_internal_call(call, target);
	return original;
}

static void die(const char *what)
{
	fprintf(stderr, "GarteNix host: %s: %s\n", what, strerror(errno));
	exit(1);
}

int main(int argc, char **argv)
{
	char self[PATH_MAX + 1], base[PATH_MAX + 1], config[PATH_MAX + 32];
	ssize_t length = readlink("/proc/self/exe", self, PATH_MAX);
	if (length < 0) die("/proc/self/exe");
	self[length] = 0;
	strcpy(base, self);
	strrchr(base, '/')[1] = 0;
	snprintf(config, sizeof config, "%sGarteNix.exe.config", base);

	/* The payload sits just before the trailer at the end of this file. */
	FILE *image = fopen("/proc/self/exe", "rb");
	char trailer[24], digits[17];
	if (!image || fseeko(image, -24, SEEK_END) < 0 || fread(trailer, 1, 24, image) != 24) die("reading the payload trailer");
	memcpy(digits, trailer + 8, 16);
	digits[16] = 0;
	char *end;
	unsigned long long size = strtoull(digits, &end, 10);
	off_t total = ftello(image);
	if (memcmp(trailer, magic, 8) || *end || size == 0 || size > (unsigned long long)total - 24) {
		fprintf(stderr, "GarteNix host: no GarteNix.exe payload in %s\n", self);
		return 1;
	}
	char *payload = malloc(size);
	if (!payload || fseeko(image, total - 24 - (off_t)size, SEEK_SET) < 0 || fread(payload, 1, size, image) != size) die("reading the payload");
	fclose(image);

	mono_config_parse(NULL);
	mono_dllmap_insert(NULL, "kernel32.dll", NULL, "__Internal", NULL);
	MonoDomain *domain = mono_jit_init_version("GarteNix", "v4.0.30319");
	/* Dependency DLLs and GarteNix.exe.config are found beside this file. */
	mono_domain_set_config(domain, base, config);
	MonoImageOpenStatus status;
	MonoAssembly *system = mono_assembly_load_with_partial_name("System", &status);
	mono_file_close = route(mono_get_corlib(), "System.IO", "MonoIO", "Close", 2,
		"System.IO.MonoIO::Close(intptr,System.IO.MonoIOError&)", file_close);
	mono_process_close = route(system ? mono_assembly_get_image(system) : NULL, "Microsoft.Win32", "NativeMethods", "CloseProcess", 1,
		"Microsoft.Win32.NativeMethods::CloseProcess(intptr)", process_close);

	/* No name: the image has no file of its own, so Assembly.Location is empty. */
	MonoImage *loaded = mono_image_open_from_data_with_name(payload, (uint32_t)size, 1, &status, 0, NULL);
	free(payload);
	MonoAssembly *assembly = loaded ? mono_assembly_load_from_full(loaded, self, &status, 0) : NULL;
	if (!assembly) {
		fprintf(stderr, "GarteNix host: the GarteNix.exe payload does not load (status %d)\n", (int)status);
		return 1;
	}
	argv[0] = self;
	int result = mono_jit_exec(domain, assembly, argc, argv);
	mono_jit_cleanup(domain);
	return result;
}
