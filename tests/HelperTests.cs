/*
 * Checks Module1's C-style helpers against what C gives for the same input: searches, tokens,
 * copies and concatenation on UTF-16 and uint strings, number parsing and printing with errno, and
 * the rewriting of printf formats.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

/// <summary>Module1's string and format helpers, on UTF-16 buffers as the host hands them.</summary>
public unsafe class HelperTests
{
	/// <summary>
	/// Leaves room characters to spare after s (two bytes each), so appends and digit writes stay
	/// inside the buffer.
	/// </summary>
	static char* Text(string s, int room = 32) { char* p = (char*)Marshal.AllocHGlobal(2 * (s.Length + room)); fixed (char* f = s) Module1.gstrcpy(p, f); return p; }

	static string Str(void* p) { return null == p ? null : new string((char*)p); }

	[Fact]
	public void SearchHelpersFindWhatCSays()
	{
		// a, b, a then x gives a span of 3; below, x, y, z then a gives 3 outside the set.
		Assert.Equal(3u, Module1.gstrspn(Text("abaxb"), Text("ab")));
		Assert.Equal(3u, Module1.gstrcspn(Text("xyzab"), Text("ba")));
		Assert.Equal("llo", Str(Module1.gstrpbrk(Text("hello"), Text("ol"))));
		Assert.Null(Str(Module1.gstrpbrk(Text("hello"), Text("z"))));
		Assert.Equal("stack", Str(Module1.gstrstr(Text("haystack"), Text("st"))));
		Assert.Null(Str(Module1.gstrstr(Text("haystack"), Text("sx"))));
		Assert.Equal("/c", Str(Module1.gstrrchr(Text("a/b/c"), '/')));
		// The count bounds the search: c sits at index 2, so a count of 2 sees only a and b.
		Assert.Equal("cd", Str(Module1.gmemchr(Text("abcd"), 'c', 4)));
		Assert.True(null == Module1.gmemchr(Text("abcd"), 'c', 2));
		uint[] wide = { 5, 6, 7 };
		fixed (uint* w = wide) Assert.True(w + 2 == Module1.amemchr(w, 7, 3));
	}

	[Fact]
	public void TokensCopiesAndConcatenations()
	{
		char* delimiters = Text(", "), place = null, line = Text(",a,,bc d,");
		Assert.Equal("a", Str(Module1.gstrtok(line, delimiters, &place)));
		foreach (string token in new[] { "bc", "d", null })
		{
			char* next = Module1.gstrtok(null, delimiters, &place);
			Assert.Equal(token, Str(next));
			// place is expected to hold the token just returned, and null once none is left;
			// leading and doubled delimiters are skipped.
			Assert.True(next == place);
		}
		char* buffer = Text("ab");
		Assert.Equal("abcd", Str(Module1.gstrcat(buffer, Text("cd"))));
		Assert.Equal("abcdef", Str(Module1.gstrncat(buffer, Text("efgh"), 2)));
		// Copying exactly 2 characters writes no terminator, so the tail of abcdef stays.
		Assert.Equal("pqcdef", Str(Module1.gstrncpy(buffer, Text("pq"), 2)));
		Assert.Equal("xy", Str(Module1.gstrcpy(buffer, Text("xy"))));
		Assert.Equal("rs", Str(Module1.gstrncpy0(buffer, Text("rst"), 3)));
		Assert.Equal("rs", Str(Module1.gstrdup(buffer)));
		Assert.Equal("No such file or directory", Str(Module1.gstrerror(2)));
		uint[] a = { 1, 2, 0, 0, 0, 0 }, b = { 3, 0 };
		fixed (uint* pa = a, pb = b)
		{
			// Both return the result's length counting its zero: 1 2 3 0 gives 4, then 3 0 gives
			// 2, leaving the earlier 3 after the new zero.
			Assert.Equal(4u, Module1.astrcat(pa, pb));
			Assert.Equal(2u, Module1.astrcpy(pa, pb));
		}
		Assert.Equal(new uint[] { 3, 0, 3, 0, 0, 0 }, a);
	}

	[Fact]
	public void NumbersReadAndWritten()
	{
		Assert.Equal(-42, Module1.gatoi(Text(" -42x")));
		char* end;
		Assert.Equal(31, Module1.gstrtol(Text("0x1Fg"), &end, 16));
		Assert.Equal("g", Str(end));
		Assert.Equal(uint.MaxValue, Module1.gstrtoul(Text("4294967295"), null, 10));
		Assert.Equal(2.5, Module1.gstrtod(Text("2.5e0z"), &end));
		Assert.Equal("z", Str(end));
		Assert.Equal(0, *Module1._errno());
		// 1e999 overflows a double, so the result is infinity and errno becomes ERANGE, 34.
		Assert.Equal(double.PositiveInfinity, Module1.gstrtod(Text("1e999"), null));
		Assert.Equal(34, *Module1._errno());
		char* digits = Text("");
		Assert.Equal("-42", Str(Module1.gitoa(-42, digits, 10)));
		Assert.Equal("ff", Str(Module1.gitoa(255, digits, 16)));
		Assert.Equal("ffffffff", Str(Module1.gitoa(-1, digits, 16)));
	}

	[Fact]
	public void FormatsRewriteALoneJQualifier()
	{
		char* format = Text("%jd %5.2f %jjd %%");
		// Every % counts, both of %% included, giving 5.
		Assert.Equal(5u, Module1.CountFormatSpecifiers(format));
		uint length = Module1.FormatBufferLength(format);
		Assert.Equal(34u, length);
		char* converted = Text(new string(' ', (int)length));
		Module1.ConvertFormat(converted, format);
		// Only the lone %jd is rewritten; %jjd and %% are left as they are.
		Assert.Equal("%I64d %5.2f %jjd %%", Str(converted));
	}
}
