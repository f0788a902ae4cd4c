// Stand-in for the Telsalin APL interpreter, which can't be had here. It plays the host's half of
// the request protocol, and its workspace holds the two sample classes in C#, since their APL
// source is not part of the project. Handles are GCHandles, as Module1 makes them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace Telsalin
{
	public static unsafe class Interpreter
	{
		static readonly string[] IndexProperties = { "Directory", "ExplanationFile", "PageBack", "PageFile", "bgcolor" };
		static readonly Dictionary<string, object> Values = new Dictionary<string, object>();

		static void* Save(object o) { return null == o ? null : (void*)GCHandle.ToIntPtr(GCHandle.Alloc(o)); }

		static object Read(void* h) { return null == h ? null : GCHandle.FromIntPtr((IntPtr)h).Target; }

		static object Take(void* h)
		{
			object o = Read(h);
			if (null != h) GCHandle.FromIntPtr((IntPtr)h).Free();
			return o;
		}

		public static sTelsalinInterfaces* Start(string className)
		{
			var session = (sTelsalinInterfaces*)Marshal.AllocHGlobal(sizeof(sTelsalinInterfaces));
			session->Exception = null;
			return session;
		}

		public static ThreadMap* NewThreadMap()
		{
			var map = (ThreadMap*)Marshal.AllocHGlobal(sizeof(ThreadMap));
			*map = default(ThreadMap);
			map->HostDone = Save(new Semaphore(0, int.MaxValue));
			map->ClientDone = Save(new Semaphore(0, int.MaxValue));
			return map;
		}

		/// <summary>Posts one request into map and waits until the .NET side has acknowledged it.</summary>
		public static void Post(ThreadMap* map, ReqCode request)
		{
			map->Request = request;
			((Semaphore)Read(map->HostDone)).Release();
			if (ReqCode._Error_ == request) return;
			((Semaphore)Read(map->ClientDone)).WaitOne();
			if (ReqCode._ToString_ == request) ((Semaphore)Read(map->HostDone)).Release();
		}

		/// <summary>Runs a workspace function on a new interpreter thread, which posts its requests into map.</summary>
		public static void Call(sTelsalinInterfaces* sdyalog, ThreadMap* map, string className, string function, int instance, LOCALP args)
		{
			object value = Take(args.Handle);
			new Thread(() => Run(map, className + "." + function, instance, value)).Start();
		}

		static void Run(ThreadMap* map, string function, int instance, object args)
		{
			// One call at a time on a map: the next waits until this one has had its acknowledgement,
			// so that it can't take that acknowledgement and free its result before it is read.
			lock (Read(map->ClientDone))
			try
			{
				void* result = Save(Execute(map, function, instance, args));
				map->thePocket.Handle = result;
				Post(map, ReqCode._Return_);
				Take(result);
			}
			catch (Exception e)
			{
				map->RequestCode = e is MissingMethodException ? (int)ReqCode._MethodNotFoundError_ : 0;
				Post(map, ReqCode._Error_);
			}
		}

		static object Execute(ThreadMap* map, string function, int instance, object args)
		{
			if ("APLServices.Example.Add" == function) return ((object[])args).Sum(a => Convert.ToDecimal(a));
			if ("Tutorial.index.Render" == function)
			{
				Func<string, string> shown = p => WebUtility.HtmlEncode(Value(instance, p) as string);
				string html = "<div style=\"background-color:" + shown("bgcolor") + "\">";
				foreach (string p in IndexProperties) html += "<p>" + p + ": " + shown(p) + "</p>";
				Write(map, args, html + "</div>");
				return null;
			}
			string name = function.Substring(function.LastIndexOf('.') + 1), property = name.Substring(Math.Min(4, name.Length));
			if (function.StartsWith("Tutorial.index.") && IndexProperties.Contains(property))
			{
				if (name.StartsWith("get_")) return Value(instance, property);
				if (name.StartsWith("set_")) { lock (Values) Values[Key(instance, property)] = args; return null; }
			}
			throw new MissingMethodException(function);
		}

		/// <summary>Property values are kept per instance number.</summary>
		static string Key(int instance, string property) { return instance + "_" + property; }

		static object Value(int instance, string property)
		{
			lock (Values) return Values.TryGetValue(Key(instance, property), out object value) ? value : null;
		}

		/// <summary>Has the .NET side call writer.Write(text) through one _MethodMatch_ request.</summary>
		static void Write(ThreadMap* map, object writer, string text)
		{
			tagNET_FROM_APL call = default(tagNET_FROM_APL);
			void* arguments = Save(new object[] { text });
			fixed (char* name = "Write")
			{
				call.Module = Save(writer);
				call.Data = name;
				call.Size = 5;
				call.Params.Handle = arguments;
				map->pArgs = &call;
				Post(map, ReqCode._MethodMatch_);
			}
			Take(call.Module);
			Take(arguments);
			Take(call.Params.Handle);
		}
	}
}
