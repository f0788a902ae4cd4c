using System;
using System.Reflection;
using Telsalin;

namespace Bridge
{
	/// <summary>
	/// What a compiled APL class forwards its calls through: each call runs in the interpreter's
	/// session for the class, and this thread serves the interpreter's requests until it returns.
	/// </summary>
	public unsafe class ToDyalog
	{
		[ThreadStatic] static IntPtr threadMap;
		sTelsalinInterfaces* sdyalog;
		string className;

		public ToDyalog(Assembly assembly, string className, int version, Type type, object x, object y)
		{
			this.className = className;
			sdyalog = Interpreter.Start(className);
		}

		public object Call(string function, string property, int instance, object args, Type resultType)
		{
			if (IntPtr.Zero == threadMap) threadMap = (IntPtr)Interpreter.NewThreadMap();
			ThreadMap* map = (ThreadMap*)threadMap;
			Interpreter.Call(sdyalog, map, className, function, instance, Module1.ObjectToPock(sdyalog, args));
			return Module1._MakeRequest(sdyalog, map, function, resultType);
		}
	}
}
