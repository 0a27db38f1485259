// Stand-in for the native host's memory: the library takes buffer addresses as int, so buffers
// are mapped below 2 GiB.
using System;
using System.Runtime.InteropServices;

namespace Stubs
{
	public static class HostMemory
	{
		static int next = 0x10000000;
		
		[DllImport("libc")]
		static extern IntPtr mmap(IntPtr addr, IntPtr length, int prot, int flags, int fd, IntPtr offset);
		
		/// <summary>
		/// Maps up to 1 MiB of zeroed memory for reading and writing and returns its address.
		/// </summary>
		public static int Alloc(int size)
		{
			int buf = mmap(new IntPtr(next), new IntPtr(size), 3, 0x22, -1, IntPtr.Zero).ToInt32();
			next += 0x100000;
			return buf;
		}
	}
}
