using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Telsalin;

internal unsafe partial class Module1
{
	// START OF SECTION: handles, pockets and exceptions

	/// <summary>A handle is the GCHandle of the object, as the interpreter keeps it.</summary>
	internal static void* SaveObject(Object obj)
	{
		return (void*)GCHandle.ToIntPtr(GCHandle.Alloc(obj));
	}

	internal static Object GetSavedObject(void* handle)
	{
		return null == handle ? null : GCHandle.FromIntPtr((IntPtr)handle).Target;
	}

	internal static Object DeleteSavedObject(void* handle)
	{
		GCHandle gch = GCHandle.FromIntPtr((IntPtr)handle);
		Object obj = gch.Target;
		gch.Free();
		return obj;
	}

	internal static LOCALP ObjectToPock(sTelsalinInterfaces* sdyalog, Object obj)
	{
		LOCALP lp;
		lp.Handle = null == obj ? null : SaveObject(obj);
		return lp;
	}

	/// <summary>The pocket's value: as it is when it is null or type is null or it is of that type, else converted.</summary>
	internal static Object PockToType(sTelsalinInterfaces* sdyalog, LOCALP lp, int rank, Type type)
	{
		Object obj = GetSavedObject(lp.Handle);
		return null == obj || null == type || type.IsInstanceOfType(obj) ? obj : Convert.ChangeType(obj, type);
	}

	/// <summary>Arguments travel as a pocket holding an object[]; a null handle has none.</summary>
	internal static Object[] PockToArguments(LOCALP lp)
	{
		return (Object[])GetSavedObject(lp.Handle);
	}

	internal static int ReturnException(sTelsalinInterfaces* sdyalog, Exception e)
	{
		sdyalog->Exception = SaveObject(e);
		return 0x5A;
	}

	internal static void _DisplayException(sTelsalinInterfaces* sdyalog, Exception e, int n)
	{
		Console.Error.WriteLine(e.Message);
	}

	// END OF SECTION: handles, pockets and exceptions

	// START OF SECTION: requests on .NET objects

	internal static void _Destroy(void* handle, int dispose)
	{
		Object obj = DeleteSavedObject(handle);
		if (0 != dispose && obj is IDisposable) ((IDisposable)obj).Dispose();
	}

	/// <summary>Creates an object of the named type from the named assembly (null: Type.GetType alone).</summary>
	internal static void* _Load(sTelsalinInterfaces* sdyalog, void* asmHandle, void* typeHandle, int n, LOCALP* args, ThreadMap* map)
	{
		try
		{
			string asmName = (string)GetSavedObject(asmHandle), typeName = (string)GetSavedObject(typeHandle);
			Type type = null == asmName ? Type.GetType(typeName, true) : Assembly.Load(asmName).GetType(typeName, true);
			return SaveObject(Activator.CreateInstance(type, PockToArguments(*args)));
		}
		catch (Exception e)
		{
			SetRequestException(map, e);
			return null;
		}
	}

	/// <summary>Invokes the member named by Data/Size on Module with the arguments in Params, and puts the result there.</summary>
	internal static int InvokeMember(sTelsalinInterfaces* sdyalog, tagNET_FROM_APL* args, BindingFlags flags)
	{
		try
		{
			Object obj = GetSavedObject(args->Module);
			args->Params = ObjectToPock(sdyalog, obj.GetType().InvokeMember(new string(args->Data, 0, args->Size), flags, null, obj, PockToArguments(args->Params)));
			return 0;
		}
		catch (Exception e)
		{
			return ReturnException(sdyalog, e);
		}
	}

	internal static int _InvokeMethodMatch(sTelsalinInterfaces* sdyalog, tagNET_FROM_APL* args)
	{
		return InvokeMember(sdyalog, args, BindingFlags.InvokeMethod);
	}

	/// <summary>Params with no value reads the property; else it sets it with those arguments.</summary>
	internal static int _InvokePropMatch(sTelsalinInterfaces* sdyalog, tagNET_FROM_APL* args)
	{
		return InvokeMember(sdyalog, args, null == args->Params.Handle ? BindingFlags.GetProperty : BindingFlags.SetProperty);
	}

	/// <summary>A field or property by name: a set takes the value in *lp, a get puts the value there.</summary>
	internal static int AccessMember(void* handle, void* name, LOCALP* lp, ThreadMap* map, BindingFlags flags)
	{
		try
		{
			Object obj = GetSavedObject(handle);
			bool set = 0 != (flags & (BindingFlags.SetField | BindingFlags.SetProperty));
			Object value = obj.GetType().InvokeMember((string)GetSavedObject(name), flags, null, obj, set ? new Object[] { GetSavedObject(lp->Handle) } : null);
			if (!set) *lp = ObjectToPock(null, value);
			return 0;
		}
		catch (Exception e)
		{
			SetRequestException(map, e);
			return map->Result;
		}
	}

	internal static int _SetField(sTelsalinInterfaces* sdyalog, void* handle, void* name, LOCALP* lp, ThreadMap* map)
	{
		return AccessMember(handle, name, lp, map, BindingFlags.SetField);
	}

	internal static int _SetProperty(sTelsalinInterfaces* sdyalog, void* handle, void* name, LOCALP* lp, ThreadMap* map, int flag)
	{
		return AccessMember(handle, name, lp, map, BindingFlags.SetProperty);
	}

	internal static int _GetProperty(sTelsalinInterfaces* sdyalog, void* handle, void* name, LOCALP* lp, ThreadMap* map)
	{
		return AccessMember(handle, name, lp, map, BindingFlags.GetProperty);
	}

	internal static int _GetField(sTelsalinInterfaces* sdyalog, void* handle, void* name, LOCALP* lp, ThreadMap* map)
	{
		return AccessMember(handle, name, lp, map, BindingFlags.GetField);
	}

	internal static int __ToString(sTelsalinInterfaces* sdyalog, void* handle, int n, LOCALP* lp)
	{
		try
		{
			*lp = ObjectToPock(sdyalog, GetSavedObject(handle).ToString());
			return 0;
		}
		catch (Exception e)
		{
			return ReturnException(sdyalog, e);
		}
	}

	/// <summary>Runs, on the object, the constructor of its base type that matches the arguments.</summary>
	internal static int _CallBaseConstructor(sTelsalinInterfaces* sdyalog, void* handle, void* name, LOCALP* args)
	{
		try
		{
			Object obj = GetSavedObject(handle);
			Object[] values = PockToArguments(*args) ?? new Object[0];
			Type[] types = Array.ConvertAll(values, v => null == v ? typeof(Object) : v.GetType());
			obj.GetType().BaseType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, types, null).Invoke(obj, values);
			return 0;
		}
		catch (Exception e)
		{
			return ReturnException(sdyalog, e);
		}
	}

	/// <summary>The text of frame n of this thread's stack; no value past its end.</summary>
	internal static LOCALP _GetNthStackSection(sTelsalinInterfaces* sdyalog, int n)
	{
		StackTrace trace = new StackTrace();
		return ObjectToPock(sdyalog, n < trace.FrameCount ? trace.GetFrame(n).ToString() : null);
	}

	/// <summary>op 0: the object for the IUnknown pointer in netObjectHandle; 1: the IUnknown pointer of the object there.</summary>
	internal static int OleOp(sTelsalinInterfaces* sdyalog, ThreadMap* map, int op)
	{
		try
		{
			map->ResultHandle = 0 == op ? SaveObject(Marshal.GetObjectForIUnknown((IntPtr)map->netObjectHandle)) : (void*)Marshal.GetIUnknownForObject(GetSavedObject(map->netObjectHandle));
			return 0;
		}
		catch (Exception e)
		{
			SetRequestException(map, e);
			return map->Result;
		}
	}

	/// <summary>Raises the event: invokes the delegate in the object's field of that name, if any is subscribed.</summary>
	internal static int CallEvent(sTelsalinInterfaces* sdyalog, void* handle, int size, char* name, LOCALP* lp)
	{
		try
		{
			Object obj = GetSavedObject(handle);
			Delegate handler = (Delegate)obj.GetType().GetField(new string(name, 0, size), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(obj);
			*lp = ObjectToPock(sdyalog, null == handler ? null : handler.DynamicInvoke(PockToArguments(*lp)));
			return 0;
		}
		catch (Exception e)
		{
			return ReturnException(sdyalog, e);
		}
	}

	// END OF SECTION: requests on .NET objects

	internal static DirectoryInfo GetNetInstallDir(int is64bit)
	{
		return new DirectoryInfo(Path.Combine(Environment.GetEnvironmentVariable("windir"), "Microsoft.NET", 0 != is64bit ? "Framework64" : "Framework"));
	}
}
