using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace BrabeVio.Services.Session;

/// <summary>
/// The named pipe a gk serves its session journal on, from the journal's beginning.
/// On Windows it is a named pipe; elsewhere .NET names a Unix domain socket in the temp
/// folder the same way. A pipe found by name is only handed on when the process
/// serving it is the pid that was asked for.
/// </summary>
internal static class SessionPipe {
	public enum Outcome {
		Connected,
		/// <summary>Nothing serves the pipe yet; a later pass tries again.</summary>
		Absent,
		/// <summary>The pipe cannot be used for this gk.</summary>
		Refused,
	}

	/// <summary>How long one attempt waits for the pipe, so a pass is never held long.</summary>
	private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMilliseconds(100);

	public static (Outcome Outcome, NamedPipeClientStream? Stream, string? Detail) TryConnect(string pipeName, int pid) {
		var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.In, PipeOptions.Asynchronous);
		try {
			pipe.Connect(ConnectTimeout);
		} catch (Exception e) when (e is TimeoutException or IOException) {
			pipe.Dispose();
			return (Outcome.Absent, null, null);
		}

		var server = ServerPid(pipe);
		if (server == pid) return (Outcome.Connected, pipe, null);
		pipe.Dispose();
		return (Outcome.Refused, null, server is null
			? $"the process serving the session pipe {pipeName} cannot be told"
			: $"the session pipe {pipeName} is served by pid {server}, not gk {pid}");
	}

	/// <summary>The pid of the process serving <paramref name="pipe"/>, or null when it cannot be told.</summary>
	private static int? ServerPid(NamedPipeClientStream pipe) {
		var handle = pipe.SafePipeHandle;
		if (OperatingSystem.IsWindows())
			return GetNamedPipeServerProcessId(handle, out var id) ? (int) id : null;
		if (OperatingSystem.IsLinux()) {
			// On Linux the pipe is a Unix domain socket, and its peer credentials name the server.
			var credentials = new UCred();
			var size = Marshal.SizeOf<UCred>();
			return getsockopt((int) handle.DangerousGetHandle(), SolSocket, SoPeerCred, ref credentials, ref size) == 0 ? credentials.Pid : null;
		}
		return null;
	}

	private const int SolSocket = 1;
	private const int SoPeerCred = 17;

	[StructLayout(LayoutKind.Sequential)]
	private struct UCred {
		public int Pid;
		public int Uid;
		public int Gid;
	}

	[DllImport("kernel32.dll", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint serverProcessId);

	[DllImport("libc", SetLastError = true)]
	private static extern int getsockopt(int socket, int level, int name, ref UCred value, ref int length);
}
