// Stand-in for the Windows identity of the process, which Mono does not implement (its
// WindowsIdentity.User throws). Built only where the target is not Windows: the account is
// the Unix one that the process runs as, found by its effective uid.
using System;
using System.Runtime.InteropServices;

namespace System.Security.Principal {
	internal sealed class WindowsIdentity {
		public SecurityIdentifier User;

		[DllImport("libc")]
		private static extern uint geteuid();

		[DllImport("libc")]
		private static extern IntPtr getpwuid(uint uid);

		public static WindowsIdentity GetCurrent() {
			uint uid = geteuid();
			IntPtr entry = getpwuid(uid);
			// The first field of struct passwd is the account name.
			string name = entry == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(entry));
			string sid = uid == 0 ? "S-1-5-18" : name == "localservice" ? "S-1-5-19" : "S-1-22-1-" + uid;
			return new WindowsIdentity { User = new SecurityIdentifier(sid) };
		}
	}
}
