using System;
using System.Threading;
using Telsalin;

/// <summary>
/// A background thread that serves the host's requests on one ThreadMap, one _MakeRequest after
/// another. An exception that ends one is recorded with SetRequestException and serving goes on.
/// </summary>
internal unsafe class ThreadSync
{
	sTelsalinInterfaces* sdyalog;
	ThreadMap* map;
	Thread thread;

	internal ThreadSync(sTelsalinInterfaces* sdyalog, ThreadMap* map)
	{
		this.sdyalog = sdyalog;
		this.map = map;
		thread = new Thread(Serve);
		thread.IsBackground = true;
		thread.Start();
	}

	void Serve()
	{
		map->ThreadID = Module1._GetCurrentThreadId();
		while (true)
		{
			try { Module1._MakeRequest(sdyalog, map, null, null); }
			catch (Exception e) { Module1.SetRequestException(map, e); }
		}
	}

	internal int Abort(uint threadId)
	{
		thread.Abort();
		thread.Join();
		return 1;
	}
}
