// Stand-in for the Telsalin APL interpreter's interface types, which can't be had here: the
// structures that the interpreter and Module1 share (see ../shared/DESIGN.md).
namespace Telsalin
{
	public unsafe struct sTelsalinInterfaces { public void* Exception; }

	/// <summary>A pocket: one APL value, the handle of its object; a null Handle holds no value.</summary>
	public unsafe struct LOCALP { public void* Handle; }

	public enum ReqCode
	{
		DONE, _Return_, _Destructor_, _ToString_, _Load_, _MethodMatch_, _CallMethod_, _GetProperty_,
		_SetPropMatch_, _CreateEnumerator_, _GetEnumerator_, _CreateBaseObject_, _GetNthStackSection_,
		_ToString_Object_, _SetField_, _SetProperty_, _GetProperty_Object_, _GetField_, _OleOp_,
		_DispatchEvent_, _Error_, _NotImplError_, _MethodNotFoundError_,
		ONDESTRUCTOR, ONLOAD, ONMETHODMATCH, ONPROPERTY, ONENUMERATORCREATE, ONENUMERATOR, ONBASECREATE,
		ONTHSTACK, ONTOSTRING, ONSETFIELD, ONSETPROP, ONGOPROP, ONGETFIELD, ONOLEOP, ONDISPATCHEVENT
	}

	/// <summary>One thread's mailbox: the host posts a request here and the .NET side answers it.</summary>
	public unsafe struct ThreadMap
	{
		public void* HostDone, ClientDone;
		public ReqCode Request;
		public int RequestCode, Result;
		public LOCALP thePocket, PocketHandle;
		public void* netObjectHandle, AsmHandle, TypeHandle, FieldHandle, ResultHandle, ExceptionHandle, pArgs, handle;
		public int nthStack, PropertyFlag;
		public uint ThreadID;
	}

	/// <summary>A member call: Module is the target's handle, Data/Size the member's name.</summary>
	public unsafe struct tagNET_FROM_APL
	{
		public void* Module;
		public char* Data;
		public int Size;
		public LOCALP Params;
		public int Result, Done;
	}
}
