/*
 * Runs the bridge's requests the way the host would: a .NET thread serves one ThreadMap while this
 * thread posts into it. Interpreter.Post returns only after each request is acknowledged, so each
 * answer can be read from the map or the call record straight away. The list made by _Load_ is the
 * target of every later request until _Destructor_.
 */
using System;
using System.Linq;
using Telsalin;

/// <summary>
/// Plays the host for the bridge's entry points: first the interpreter, whose requests a .NET thread
/// serves, on a list of the decimals given on the command line; then the installer.
/// </summary>
static unsafe class Session
{
	static sTelsalinInterfaces* session = Interpreter.Start("Session");
	static ThreadMap* map = Interpreter.NewThreadMap();

	/// <summary>
	/// map-&gt;pArgs points into this frame and at the pinned name, so both must outlive the
	/// request, which they do because Post waits inside the fixed block.
	/// </summary>
	static object Member(void* target, string name, ReqCode request, object[] args)
	{
		tagNET_FROM_APL call = default(tagNET_FROM_APL);
		fixed (char* data = name)
		{
			call.Module = target;
			call.Data = data;
			call.Size = name.Length;
			call.Params = Module1.ObjectToPock(session, args);
			map->pArgs = &call;
			Interpreter.Post(map, request);
		}
		// The reply replaces Params, so the handle read here holds the member's result, not the
		// arguments.
		return Module1.GetSavedObject(call.Params.Handle);
	}

	static void Main(string[] args)
	{
		Module1._CreateNetThread(session, map);
		map->TypeHandle = Module1.SaveObject("System.Collections.ArrayList");
		Interpreter.Post(map, ReqCode._Load_);
		void* list = map->ResultHandle;
		foreach (string arg in args) Member(list, "Add", ReqCode._MethodMatch_, new object[] { decimal.Parse(arg) });
		Console.WriteLine("count: " + Member(list, "Count", ReqCode._GetProperty_, null));

		map->netObjectHandle = list;
		Interpreter.Post(map, ReqCode._CreateEnumerator_);
		map->netObjectHandle = map->ResultHandle;
		Interpreter.Post(map, ReqCode._GetEnumerator_);
		object[] items = (object[])Module1.GetSavedObject(map->thePocket.Handle);
		Console.WriteLine("items: " + string.Join(" ", items));

		IntPtr[] handles = items.Select(item => (IntPtr)Module1.SaveObject(item)).ToArray();
		// Each slot's handle is overwritten by an item index in ascending order (last argument 1):
		// arguments 3 1 2 print grade 1 2 0.
		fixed (IntPtr* slots = handles) Module1._SortRefArray(session, (void**)slots, (uint)handles.Length, 1);
		Console.WriteLine("grade: " + string.Join(" ", handles));

		map->netObjectHandle = list;
		Interpreter.Post(map, ReqCode._ToString_Object_);
		Console.WriteLine("ToString: " + Module1.GetSavedObject(map->thePocket.Handle));
		Interpreter.Post(map, ReqCode._Destructor_);
		Console.WriteLine("_AbortNetThread: " + Module1._AbortNetThread(map));

		Console.WriteLine("AddAPLSupport: " + Module1.AddAPLSupport(null));
	}
}
