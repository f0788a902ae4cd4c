/*
 * Drives Module1 as the host does: a thread started by _CreateNetThread serves a ThreadMap, and
 * the tests post requests into it, reading each answer once Post returns. Base and Thing give the
 * requests a field, a property, an event, a base constructor and Dispose to work on. Failures are
 * checked where they land: the map, the session's Exception, or exceptions thrown out of
 * _MakeRequest when a test plays the .NET side itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using Telsalin;
using Xunit;

/// <summary>
/// The string constructor is what _CreateBaseObject_ finds by the argument's type and runs on an
/// existing Thing.
/// </summary>
public class Base
{
	public string Made;
	public Base() { }
	public Base(string made) { Made = made; }
}

public class Thing : Base, IDisposable
{
	public int Field;
	public string Property { get; set; }
	public bool Disposed;
	/// <summary>
	/// A field-like event keeps its delegate in a private field of the same name, which is what
	/// _DispatchEvent_ reads.
	/// </summary>
	public event Func<int, int, int> Happened;
	public void Dispose() { Disposed = true; }
	public override string ToString() { return "thing"; }
}

/// <summary>Module1 as the host drives it: requests posted into a ThreadMap.</summary>
public unsafe class RequestTests
{
	/// <summary>
	/// Given to _CreateNetThread; member calls that fail leave their exception in its Exception.
	/// </summary>
	sTelsalinInterfaces* session = Interpreter.Start("tests");

	static LOCALP Pock(object value) { return Module1.ObjectToPock(null, value); }

	static object Value(LOCALP lp) { return Module1.GetSavedObject(lp.Handle); }

	/// <summary>Posts a member request as tagNET_FROM_APL and gives its Result and the value in Params.</summary>
	static object Member(ThreadMap* map, void* target, string name, object[] args, ReqCode request, out int result)
	{
		tagNET_FROM_APL call = default(tagNET_FROM_APL);
		fixed (char* data = name)
		{
			call.Module = target;
			call.Data = data;
			call.Size = name.Length;
			call.Params = Pock(args);
			map->pArgs = &call;
			Interpreter.Post(map, request);
		}
		result = call.Result;
		return Value(call.Params);
	}

	static object Member(ThreadMap* map, void* target, string name, ReqCode request, params object[] args)
	{
		return Member(map, target, name, 0 == args.Length ? null : args, request, out int result);
	}

	/// <summary>Starts a .NET thread that serves a new ThreadMap and posts _Load_ of the type there.</summary>
	ThreadMap* Load(string typeName)
	{
		ThreadMap* map = Interpreter.NewThreadMap();
		Module1._CreateNetThread(session, map);
		map->TypeHandle = Module1.SaveObject(typeName);
		Interpreter.Post(map, ReqCode._Load_);
		return map;
	}

	[Fact]
	public void ServesTheHostsRequestsOnANetThread()
	{
		ThreadMap* map = Load("System.Collections.ArrayList");
		void* list = map->ResultHandle;
		foreach (decimal item in new[] { 3m, 1.5m, 2m }) Member(map, list, "Add", ReqCode._MethodMatch_, item);
		Assert.Equal(3, Member(map, list, "Count", ReqCode._GetProperty_));
		Member(map, list, "Capacity", ReqCode._SetPropMatch_, 12);
		Assert.Equal(12, ((ArrayList)Module1.GetSavedObject(list)).Capacity);

		Thing thing = new Thing();
		map->netObjectHandle = Module1.SaveObject(thing);
		map->FieldHandle = Module1.SaveObject("Field");
		// A set takes its value from PocketHandle; _GetField_ answers in thePocket.
		map->PocketHandle = Pock(7);
		Interpreter.Post(map, ReqCode._SetField_);
		Interpreter.Post(map, ReqCode._GetField_);
		Assert.Equal(7, Value(map->thePocket));
		map->FieldHandle = Module1.SaveObject("Property");
		map->PocketHandle = Pock("set");
		Interpreter.Post(map, ReqCode._SetProperty_);
		// _GetProperty_Object_ answers in PocketHandle, so it is cleared first and the leftover
		// "set" can't satisfy the assertion.
		map->PocketHandle = default(LOCALP);
		Interpreter.Post(map, ReqCode._GetProperty_Object_);
		Assert.Equal("set", Value(map->PocketHandle));
		Interpreter.Post(map, ReqCode._ToString_Object_);
		Assert.Equal("thing", Value(map->thePocket));
		map->PocketHandle = Pock(new object[] { "by base" });
		Interpreter.Post(map, ReqCode._CreateBaseObject_);
		Assert.Equal("by base", thing.Made);
		thing.Happened += (a, b) => a * 10 + b;
		// The handler gets 2 and 3 and returns 2 * 10 + 3 = 23.
		Assert.Equal(23, Member(map, map->netObjectHandle, "Happened", ReqCode._DispatchEvent_, 2, 3));

		// nthStack picks the operation: 1 turns the object into its IUnknown pointer, 0 turns that
		// pointer back into a handle of the same object.
		map->nthStack = 1;
		Interpreter.Post(map, ReqCode._OleOp_);
		map->netObjectHandle = map->ResultHandle;
		map->nthStack = 0;
		Interpreter.Post(map, ReqCode._OleOp_);
		Assert.Same(thing, Module1.GetSavedObject(map->ResultHandle));
		Interpreter.Post(map, ReqCode._GetNthStackSection_);
		// Once served, Request holds the reply code the .NET side left, not the posted one.
		Assert.Equal(ReqCode.ONTHSTACK, map->Request);
		Assert.NotNull(Value(map->thePocket));

		map->netObjectHandle = Module1.SaveObject(thing);
		Interpreter.Post(map, ReqCode._Destructor_);
		Assert.True(thing.Disposed);
		Assert.NotEqual(Module1._GetCurrentThreadId(), map->ThreadID);
		Assert.Equal(1, Module1._AbortNetThread(map));
	}

	[Fact]
	public void ReportsFailuresAsTheHostExpects()
	{
		ThreadMap* map = Load("No.Such.Type");
		Assert.True(null == map->ResultHandle);
		Assert.Equal(0x5A, map->Result);
		Assert.IsType<TypeLoadException>(Module1.GetSavedObject(map->ExceptionHandle));

		Member(map, Module1.SaveObject(new ArrayList()), "RemoveAt", new object[] { 5 }, ReqCode._MethodMatch_, out int result);
		Assert.Equal(0x5A, result);
		// Reflection wraps what the invoked method throws in a TargetInvocationException, so the
		// out-of-range error is its inner exception.
		Assert.IsType<ArgumentOutOfRangeException>(((Exception)Module1.GetSavedObject(session->Exception)).InnerException);
		Module1._AbortNetThread(map);

		// No thread serves this map: this thread plays the .NET side by calling _MakeRequest
		// itself.
		map = Interpreter.NewThreadMap();
		var expected = new Dictionary<ReqCode, Type> { { ReqCode._NotImplError_, typeof(Exception) }, { ReqCode._MethodNotFoundError_, typeof(MissingMethodException) }, { ReqCode.DONE, typeof(Exception) } };
		foreach (var code in expected)
		{
			// Post returns at once for _Error_, so the request waits in the map; RequestCode picks
			// the exception type and is reset to 0 once read.
			map->RequestCode = (int)code.Key;
			Interpreter.Post(map, ReqCode._Error_);
			Assert.IsType(code.Value, Record.Exception(() => Module1._MakeRequest(session, map, "f", null)));
			Assert.Equal(0, map->RequestCode);
		}

		Module1.SetRequestException(map, new InvalidOperationException("saved"));
		IntPtr mapHandle = (IntPtr)map;
		// Post blocks until the .NET side acknowledges, so the host posts from another task while
		// this thread serves; the exception saved by SetRequestException comes back out of
		// _MakeRequest.
		Task host = Task.Run(() => Interpreter.Post((ThreadMap*)mapHandle, ReqCode._ToString_));
		Assert.Equal("saved", Assert.Throws<InvalidOperationException>(() => Module1._MakeRequest(session, map, "f", null)).Message);
		host.Wait();
	}

	static int Grade(int up, object[] values, out long[] grade)
	{
		IntPtr[] handles = values.Select(v => (IntPtr)Module1.SaveObject(v)).ToArray();
		int result;
		// _SortRefArray overwrites each slot with an item index in sorted order and returns 0 on
		// success; up 1 sorts ascending, 0 descending.
		fixed (IntPtr* slots = handles) result = Module1._SortRefArray(null, (void**)slots, (uint)handles.Length, up);
		grade = handles.Select(h => (long)h).ToArray();
		return result;
	}

	[Fact]
	public void GradesUpAndDownKeepingTiesInOrder()
	{
		long[] grade;
		Assert.Equal(0, Grade(1, new object[] { 2m, 1m, 3m, 1m }, out grade));
		// Ascending, 1 1 2 3 are items 1, 3, 0, 2; descending, 3 2 1 1 are 2, 0, 1, 3, the tied 1s
		// keeping index order both ways.
		Assert.Equal(new long[] { 1, 3, 0, 2 }, grade);
		Assert.Equal(0, Grade(0, new object[] { 2m, 1m, 3m, 1m }, out grade));
		Assert.Equal(new long[] { 2, 0, 1, 3 }, grade);
		Grade(1, new object[] { 5m }, out grade);
		Assert.Equal(new long[] { 0 }, grade);
		sTelsalinInterfaces* session = Interpreter.Start("tests");
		IntPtr[] handles = { (IntPtr)Module1.SaveObject(1m), (IntPtr)Module1.SaveObject("x") };
		// A decimal and a string can't be compared, so the sort reports a nonzero result.
		fixed (IntPtr* slots = handles) Assert.NotEqual(0, Module1._SortRefArray(session, (void**)slots, 2, 1));
	}

	static IEnumerable<int> FailsMidway()
	{
		yield return 1;
		throw new InvalidOperationException("midway");
	}

	[Fact]
	public void EnumeratesItemByItemOrAllAtOnce()
	{
		Assert.True(null == Module1._EnumeratorCreate(Module1.SaveObject(5)));
		void* items = Module1._EnumeratorCreate(Module1.SaveObject(new[] { "a", "b" }));
		LOCALP lp;
		Assert.Equal(1, Module1._EnumeratorGetNext(session, items, &lp));
		Assert.Equal("a", Value(lp));
		Assert.Equal(1, Module1._EnumeratorGetNext(session, items, &lp));
		Assert.Equal("b", Value(lp));
		Assert.Equal(0, Module1._EnumeratorGetNext(session, items, &lp));

		TextWriter error = Console.Error;
		StringWriter shown = new StringWriter();
		Console.SetError(shown);
		// The enumerator throws after its first item: _EnumeratorGetAll still returns 1 with the
		// items it got, and the message goes to Console.Error, swapped here to catch it and
		// restored in finally.
		try { Assert.Equal(1, Module1._EnumeratorGetAll(session, Module1.SaveObject(FailsMidway().GetEnumerator()), &lp)); }
		finally { Console.SetError(error); }
		Assert.Equal(new object[] { 1 }, Value(lp));
		Assert.Contains("midway", shown.ToString());
	}

	[Fact]
	public void AddsTheCompilersToEachV2MachineConfig()
	{
		// A made-up windir in a temporary folder, holding v2 machine.config files under Framework
		// and Framework64 and a v4 one that must stay untouched.
		string windir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		string[] configs = new[] { "Framework/v2.0.50727", "Framework/v4.0.30319", "Framework64/v2.0.50727" }
			.Select(folder => Path.Combine(windir, "Microsoft.NET", folder, "config", "machine.config")).ToArray();
		foreach (string config in configs)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(config));
			File.WriteAllText(config, "<configuration />");
		}
		Environment.SetEnvironmentVariable("windir", windir);
		try
		{
			Assert.Equal(1, Module1.AddAPLSupport(null));
			Assert.Equal(1, Module1.AddAPLSupport64(null));
			string once = File.ReadAllText(configs[0]);
			Assert.Equal(1, Module1.AddAPLSupport(null));
			Assert.Equal(once, File.ReadAllText(configs[0]));
			Assert.Equal(once, File.ReadAllText(configs[2]));
			Assert.Equal("<configuration />", File.ReadAllText(configs[1]));
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(once);
			foreach (string compilers in new[] { "system.web/compilation/compilers", "system.codedom/compilers" })
				foreach (string extension in new[] { ".apl", ".dws" })
					Assert.Equal(1, doc.SelectNodes("/configuration/" + compilers + "/compiler[@language='telsalin' and @extension='" + extension + "']").Count);
			// Two sections, each with .apl and .dws, make 4 compiler entries and no others.
			Assert.Equal(4, doc.SelectNodes("//compiler").Count);
			Assert.Null(doc.SelectSingleNode("//compilation/@debug"));
			Assert.Null(doc.SelectSingleNode("//processModel"));
			// With windir unset the installer gives 0; the variable is process-wide, so finally
			// clears it even when an assertion fails.
			Environment.SetEnvironmentVariable("windir", null);
			Assert.Equal(0, Module1.AddAPLSupport(null));
		}
		finally { Environment.SetEnvironmentVariable("windir", null); }
	}
}
