// Stand-in for the Windows C runtime (msvcrt) and kernel32 calls that Module1 makes, which can't be
// had here: the same C semantics, on UTF-16 strings, in C#. Semaphore handles are GCHandles.
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

internal unsafe partial class Module1
{
	const int ERANGE = 34;
	[ThreadStatic] static IntPtr tokenPlace, errnoSlot, errorText;

	static bool Holds(char* set, char c)
	{
		for (; 0 != *set; set++) if (*set == c) return true;
		return false;
	}

	static char* wcsrchr(char* s, char c)
	{
		char* hit = null;
		do if (*s == c) hit = s; while (0 != *s++);
		return hit;
	}

	static uint wcsspn(char* s, char* set)
	{
		uint n = 0;
		while (0 != s[n] && Holds(set, s[n])) n++;
		return n;
	}

	static uint wcscspn(char* s, char* set)
	{
		uint n = 0;
		while (0 != s[n] && !Holds(set, s[n])) n++;
		return n;
	}

	static char* wcspbrk(char* s, char* set)
	{
		s += wcscspn(s, set);
		return 0 == *s ? null : s;
	}

	static char* wcsstr(char* s, char* find)
	{
		for (; ; s++)
		{
			uint i = 0;
			while (0 != find[i] && s[i] == find[i]) i++;
			if (0 == find[i]) return s;
			if (0 == *s) return null;
		}
	}

	/// <summary>Two-argument wcstok: a null s goes on where this thread's last call stopped.</summary>
	static char* wcstok(char* s, char* delimiters)
	{
		if (null == s) s = (char*)tokenPlace;
		if (null == s) return null;
		s += wcsspn(s, delimiters);
		char* end = s + wcscspn(s, delimiters);
		if (0 != *end) *end++ = '\0';
		tokenPlace = (IntPtr)end;
		return 0 == *s ? null : s;
	}

	static char* wcsncat(char* s1, char* s2, uint count)
	{
		char* d = s1;
		while (0 != *d) d++;
		while (0 != count-- && 0 != *s2) *d++ = *s2++;
		*d = '\0';
		return s1;
	}

	static char* wcsncpy(char* s1, char* s2, uint count)
	{
		for (uint i = 0; i < count; i++) s1[i] = 0 != *s2 ? *s2++ : '\0';
		return s1;
	}

	static int Digit(char c)
	{
		int l = c | 0x20;
		return c >= '0' && c <= '9' ? c - '0' : l >= 'a' && l <= 'z' ? l - 'a' + 10 : 99;
	}

	/// <summary>The integer that wcstol and wcstoul read; past uint.MaxValue it stops growing.</summary>
	static long ParseInteger(char* cp, char** ep, int radix)
	{
		char* p = cp;
		while (' ' == *p || (*p >= '\t' && *p <= '\r')) p++;
		bool negative = '-' == *p;
		if (negative || '+' == *p) p++;
		if ((0 == radix || 16 == radix) && '0' == *p && 'x' == (p[1] | 0x20) && Digit(p[2]) < 16) { p += 2; radix = 16; }
		if (0 == radix) radix = '0' == *p ? 8 : 10;
		char* digits = p;
		long value = 0;
		for (int d; (d = Digit(*p)) < radix; p++) if (value <= uint.MaxValue) value = value * radix + d;
		if (null != ep) *ep = p == digits ? cp : p;
		return negative ? -value : value;
	}

	static long OutOfRange(long limit)
	{
		*_errno() = ERANGE;
		return limit;
	}

	static int wcstol(char* cp, char** ep, int radix)
	{
		long value = ParseInteger(cp, ep, radix);
		return (int)(value < int.MinValue ? OutOfRange(int.MinValue) : value > int.MaxValue ? OutOfRange(int.MaxValue) : value);
	}

	static uint wcstoul(char* cp, char** ep, int radix)
	{
		long value = ParseInteger(cp, ep, radix);
		return (uint)(Math.Abs(value) > uint.MaxValue ? OutOfRange(uint.MaxValue) : value);
	}

	static double wcstod(char* cp, char** ep)
	{
		Match number = Regex.Match(new string(cp), @"^\s*[+-]?([0-9]+\.?[0-9]*|\.[0-9]+)([eE][+-]?[0-9]+)?");
		if (null != ep) *ep = cp + number.Length;
		if (!number.Success) return 0;
		double value;
		try { value = double.Parse(number.Value, CultureInfo.InvariantCulture); }
		catch (OverflowException) { value = '-' == number.Value.TrimStart()[0] ? double.NegativeInfinity : double.PositiveInfinity; }
		if (double.IsInfinity(value)) *_errno() = ERANGE;
		return value;
	}

	/// <summary>A minus sign only in radix 10; other radixes show the value's bits unsigned.</summary>
	static char* _itow(int value, char* str, int radix)
	{
		bool negative = 10 == radix && value < 0;
		long rest = negative ? -(long)value : (uint)value;
		string text = "";
		do text = "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(rest % radix)] + text; while (0 != (rest /= radix));
		if (negative) text = "-" + text;
		fixed (char* digits = text) wcsncpy(str, digits, (uint)text.Length + 1);
		return str;
	}

	static char* _ltow(int value, char* str, int radix)
	{
		return _itow(value, str, radix);
	}

	internal static int* _errno()
	{
		if (IntPtr.Zero == errnoSlot) { errnoSlot = Marshal.AllocHGlobal(sizeof(int)); *(int*)errnoSlot = 0; }
		return (int*)errnoSlot;
	}

	static void* malloc(uint size)
	{
		try { return (void*)Marshal.AllocHGlobal((IntPtr)size); }
		catch (OutOfMemoryException) { return null; }
	}

	[DllImport("libc")]
	static extern IntPtr strerror(int errnum);

	/// <summary>The system's message for errnum, in a buffer that the thread's next call reuses.</summary>
	static char* _wcserror(int errnum)
	{
		Marshal.FreeHGlobal(errorText);
		errorText = Marshal.StringToHGlobalUni(Marshal.PtrToStringAnsi(strerror(errnum)));
		return (char*)errorText;
	}

	/// <summary>
	/// Gives the managed thread id, where kernel32's GetCurrentThreadId gives the operating
	/// system's thread identifier.
	/// </summary>
	static uint GetCurrentThreadId()
	{
		return (uint)Thread.CurrentThread.ManagedThreadId;
	}

	static uint WaitForSingleObject(void* handle, uint milliseconds)
	{
		// Only WAIT_OBJECT_0 (0) or WAIT_TIMEOUT (0x102) comes back; a handle that is not a saved
		// WaitHandle throws here, where the Win32 call returns WAIT_FAILED.
		return ((WaitHandle)GetSavedObject(handle)).WaitOne(uint.MaxValue == milliseconds ? -1 : (int)milliseconds) ? 0u : 0x102u;
	}

	/// <summary>
	/// previousCount is ignored and 1 is always returned; the Win32 call returns zero when a
	/// release would pass the maximum count, where Semaphore.Release here throws
	/// SemaphoreFullException instead.
	/// </summary>
	static int ReleaseSemaphore(void* handle, int count, int previousCount)
	{
		((Semaphore)GetSavedObject(handle)).Release(count);
		return 1;
	}
}
