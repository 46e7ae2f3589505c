// Stand-in for the room controller's USB virtual COM port: a Linux pseudo-terminal whose slave
// is linked as COM<n> (a symlink), which is how the program finds and opens it off Windows.
using System.Runtime.InteropServices;

namespace RoomControllerSimulator;

/// <summary>One "USB attachment" of the device: a pty master (the device's end) and the COM&lt;n&gt; link
/// to its slave. Disposing it is the USB unplug: the link goes and the host's open port hangs up.</summary>
sealed unsafe class PtyLink : IDisposable
{
    const int O_RDWR = 0x2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800; // Linux (x86-64 and arm64)
    const short POLLIN = 0x1, POLLOUT = 0x4;
    const int TCSANOW = 0, EAGAIN = 11, EINTR = 4;

    [StructLayout(LayoutKind.Sequential)]
    struct PollFd { public int Fd; public short Events; public short Revents; }

    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int ptsname_r(int fd, byte* buf, nint len);
    [DllImport("libc", SetLastError = true)] static extern int open(byte* path, int flags);
    [DllImport("libc", SetLastError = true)] static extern int close(int fd);
    [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte* buf, nint count);
    [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte* buf, nint count);
    [DllImport("libc", SetLastError = true)] static extern int poll(PollFd* fds, nuint nfds, int timeout);
    [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte* termios);
    [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int action, byte* termios);
    [DllImport("libc")] static extern void cfmakeraw(byte* termios);

    readonly int _master, _slave;
    readonly byte[] _buffer = new byte[4096];
    int _pos, _len;
    readonly CancellationToken _cancel;

    public string LinkPath { get; }
    public string SlavePath { get; }

    public PtyLink(string linkPath, CancellationToken cancel)
    {
        _cancel = cancel;
        LinkPath = Path.GetFullPath(linkPath);
        _master = Check(posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK), "posix_openpt");
        Check(grantpt(_master), "grantpt");
        Check(unlockpt(_master), "unlockpt");
        var name = stackalloc byte[128];
        Check(ptsname_r(_master, name, 128), "ptsname_r");
        SlavePath = Marshal.PtrToStringUTF8((nint)name)!;
        // Hold the slave open too: the tty then survives the host closing and reopening its port.
        _slave = Check(open(name, O_RDWR | O_NOCTTY | O_NONBLOCK), "open " + SlavePath);
        MakeRaw(_master);
        MakeRaw(_slave); // no echo, no line editing before the host configures the port
        if (new FileInfo(LinkPath) is { LinkTarget: not null } || File.Exists(LinkPath)) File.Delete(LinkPath);
        File.CreateSymbolicLink(LinkPath, SlavePath);
    }

    static int Check(int rc, string what) =>
        rc >= 0 ? rc : throw new IOException($"{what} failed: errno {Marshal.GetLastPInvokeError()}");

    static void MakeRaw(int fd)
    {
        var termios = stackalloc byte[256]; // larger than struct termios on every Linux ABI
        if (tcgetattr(fd, termios) != 0) return;
        cfmakeraw(termios);
        tcsetattr(fd, TCSANOW, termios);
    }

    /// <summary>Next byte from the host, or -1 after timeoutMs of silence. Throws when the simulator stops.</summary>
    public int ReadByte(int timeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (_pos == _len)
        {
            _cancel.ThrowIfCancellationRequested();
            var wait = (int)Math.Clamp(deadline - Environment.TickCount64, 0, 100);
            var pfd = new PollFd { Fd = _master, Events = POLLIN };
            if (poll(&pfd, 1, wait) > 0)
            {
                if ((pfd.Revents & POLLIN) != 0)
                    fixed (byte* p = _buffer)
                    {
                        var n = read(_master, p, _buffer.Length);
                        if (n > 0) { _pos = 0; _len = (int)n; break; }
                    }
                Thread.Sleep(10); // hang-up/EIO while no one holds the slave, or EAGAIN
            }
            if (Environment.TickCount64 >= deadline) return -1;
        }
        return _buffer[_pos++];
    }

    /// <summary>Drops what the host sent until it has been quiet for quietMs.</summary>
    public void Purge(int quietMs = 200)
    {
        while (ReadByte(quietMs) >= 0) { }
    }

    /// <summary>Sends bytes to the host; like a USB device, gives up (drops them) if the host does not read for 2 s.</summary>
    public void Write(ReadOnlySpan<byte> data)
    {
        var deadline = Environment.TickCount64 + 2000;
        fixed (byte* p = data)
        {
            var done = 0;
            while (done < data.Length && Environment.TickCount64 < deadline)
            {
                var n = write(_master, p + done, data.Length - done);
                if (n > 0) { done += (int)n; continue; }
                var errno = Marshal.GetLastPInvokeError();
                if (errno != EAGAIN && errno != EINTR) throw new IOException($"write to the pty failed: errno {errno}");
                var pfd = new PollFd { Fd = _master, Events = POLLOUT };
                poll(&pfd, 1, 50);
            }
        }
    }

    public void Dispose()
    {
        try
        {
            if (new FileInfo(LinkPath).LinkTarget == SlavePath) File.Delete(LinkPath);
        }
        catch (IOException) { }
        close(_slave);
        close(_master);
    }
}
