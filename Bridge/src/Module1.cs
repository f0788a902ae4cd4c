/*
 * Supplies C-style wide-string, number-parsing and printf-format helpers that work on raw
 * pointers. It also holds the loop that serves host requests passed through a shared ThreadMap,
 * handle-based helpers for sorting and enumerating objects, and XML edits that register compiler
 * entries in machine.config files. _MakeRequest blocks on map->HostDone, acts on map->Request,
 * writes the outcome back into the same map, sets an acknowledgement code and releases
 * map->ClientDone, repeating until a request ends the call. Objects cross the boundary as handles
 * made by SaveObject and read back with GetSavedObject. The config path runs _AddAPLSupport, then
 * GetInstalledConfigFiles, then AddSupportToConfigFile on each file found.
 */
using System;
using System.Collections;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using Telsalin ;

internal partial class Module1 {

	// START OF SECTION: unicode helper functions
	unsafe internal static void* gmemchr(void* buf, int ch, uint count)
	{
		// Scans up to count 16-bit units from buf for the low 16 bits of ch and returns a pointer
		// to the first match. It returns null when buf is null, count is zero or nothing matches;
		// with count 3, at most three units are compared.
		UInt16* hit, ptr = (UInt16*)buf;
		uint i=count;

		hit = null!=ptr && 0!=i ? ptr : null ;
		while(null!=hit && (UInt16)ch!=*hit) 
		  hit = --i>0 ? hit+1 : null;

		return hit;
	}

	/// <summary>
	/// Same scan as gmemchr but over 32-bit units; here only a zero count yields null without
	/// reading buf.
	/// </summary>
	unsafe internal static void* amemchr(uint* buf, uint ch, uint count)
	{
		uint* hit, ptr = buf;
		uint i=count;

		hit = 0!=i ? ptr : null ;
		while(null!=hit && ch!=*hit) 
		  hit = --i>0 ? hit+1 : null;

		return hit;
	}

	unsafe internal static char* gstrrchr(char* s1, char ch)
	{
		return wcsrchr(s1,ch);
	}

	unsafe internal static uint gstrspn(char* s1, char* s2)
	{
		return wcsspn(s1,s2);
	}

	unsafe internal static uint gstrcspn(char* s1, char* s2)
	{
		return wcscspn(s1,s2);
	}

	unsafe internal static char* gstrpbrk(char* s1, char* s2)
	{
		return wcspbrk(s1,s2);
	}

	unsafe internal static char* gstrstr(char* s1,char* s2)
	{
		return wcsstr(s1,s2);
	}

	unsafe internal static char* gstrtok(char* s1, char* s2, char** ptr)
	{
		// The token is both returned and stored through ptr; wcstok resumes from its own saved
		// position when later called with a null s1.
		char* result = wcstok(s1,s2);
		*ptr = result;
		return result;
	}

	unsafe internal static char* gstrncat(char* s1, char* s2, uint count)
	{
		return wcsncat(s1,s2,count);
	}
 
	/// <summary>
	/// Copies src including its terminating zero and returns the number of units written,
	/// terminator included: src {5,7,0} gives 3.
	/// </summary>
	unsafe internal static uint astrcpy(uint* dst, uint* src)
	{
		uint *cp = dst;
		uint wc = *src;
		while(wc!=0)
		{
		  *cp = wc;
		  cp++;
		  src++;
		  wc = *src;
		}
		*cp = 0;
		return (uint)(cp-dst+1);
	}

	/// <summary>
	/// Appends src at dst's terminating zero and returns dst's new length counting the terminator:
	/// dst {1,2,0} plus src {3,0} gives {1,2,3,0} and 4.
	/// </summary>
	unsafe internal static uint astrcat(uint* dst, uint* src)
	{
		uint* cp, s;
		uint len = 0, c;

		for(cp=dst; 0 != *cp; ++cp) len++;

		cp = dst+len;
		s = src;

		while ((c = *cp++ = *s++) != 0);
		// cp has already moved one past the copied zero, which is why no +1 is needed here as it
		// is in astrcpy.
		return (uint)(cp-dst);
	}

	/// <summary>
	/// Appends s2 to s1 and returns s1; s1 needs room for both strings plus one terminator.
	/// </summary>
	unsafe internal static char* gstrcat(char* s1, char* s2)
	{
		char* s = s1;
		while(*s != 0) ++s;
		char c=*s2;	
		*s=c;
		// The first unit is written before the loop, so an empty s2 only rewrites s1's terminator.
		if(0!=c) do { ++s; ++s2; c=*s2; *s=c;} while(0!=c);
		return s1;
	}

	unsafe internal static char* gstrcpy(char* s1, char* s2)
	{
 		char* s = s2;
		char c;
		// The write address is s shifted by the fixed distance s1-s2, which keeps the target in
		// step with the one source cursor, terminator included.
		do { c = *s; *(s+(s1-s2))=c; ++s; } while(0!=c);
		return s1;
	}

	unsafe internal static char* gstrncpy(char* s1, char* s2, uint count)
	{
		return wcsncpy(s1,s2,count);
	}

	/// <summary>
	/// Copies as wcsncpy does, then forces a terminator into the last of the len slots, so the
	/// result ends within len units and holds at most len-1 characters even when src is longer.
	/// </summary>
	unsafe internal static char* gstrncpy0(char* dst, char* src, uint len)
	{
		wcsncpy(dst,src,len);
		*(dst+len-1) = '\0';
		return dst;
	}

 	/// <summary>
 	/// Counts every '%' in fmt, so "%%" counts as two and "%5d" as one.
 	/// </summary>
 	unsafe internal static uint CountFormatSpecifiers(char* fmt)
	{
		UInt16 gc;

		char* cursor = fmt;

		uint count = 0;
		while(0 != (gc = *cursor++)) if(gc==0x25) ++count; // %

		return count;
	}

	/// <summary>
	/// Sorts a format character into a size qualifier, a conversion type or unknown; ConvertFormat
	/// keeps scanning past unknown characters such as digits, '.', '-' or '*'.
	/// </summary>
	internal static QUALIFIER GetQualifier(char gc){
		switch(gc){
		case 'L' :
		case 'h' :
		case 'j' :
		case 'l' :
		case 't' :
		case 'z' :
				return QUALIFIER._SIZE_;
		case '%' :
		case 'A' :
		case 'E' :
		case 'F' :
		case 'G' :
		case 'X' :
		case 'a' :
		case 'c' :
		case 'd' :
		case 'e' :
		case 'f' :
		case 'g' :
		case 'i' :
		case 'n' :
		case 'o' :
		case 'p' :
		case 's' :
		case 'u' :
		case 'x' :
				return QUALIFIER._TYPE_;
		}
		return QUALIFIER._UNKNOWN_;
	}

	/// <summary>
	/// Copies the wide format string from into _out, rewriting each %j qualifier that is not part
	/// of "jj" into I64, so "%jd" becomes "%I64d". _out needs the room FormatBufferLength computes.
	/// </summary>
	unsafe internal static void ConvertFormat(char* _out, char* from)
	{
		char* u = from;
		char iChar = *u;
		*_out = iChar;
		while(0 != iChar)
		{
			if (0x25 == *u)//%
			{
				char* w = u;

				// Copies each character after the '%' until the first size qualifier, conversion
				// type or terminator; in "%-5ld" it stops on 'l' with "-5l" copied.
				do
				{
					iChar = *(++w);
					*(++_out) = iChar;
				} while(0 != iChar && QUALIFIER._UNKNOWN_ == GetQualifier(iChar));

				// _out points at the copied 'j', which is overwritten with 'I' and followed by '6'
				// and '4', so the output grows by two characters. "%jjd" is left alone because the
				// next character is also 'j'.
				if('j' == iChar && iChar != *(w+1)) {*_out='I'; *(++_out)='6'; *(++_out)='4';}
				// Resuming from w means the character after the stop point is copied by the shared
				// step below and not examined as part of this specifier.
				u = w;
				// A format that ends inside a specifier has already copied its terminator, so the
				// loop must stop here instead of reading past it.
				if(0 == iChar) break;
			}
			iChar = *(++u);
			*(++_out) = iChar;
		}
	}

	/// <summary>
	/// Returns a character count large enough for ConvertFormat's output: string length plus
	/// terminator, three spare per '%', plus one. For "%jd" that is 4 + 3 + 1 = 8, against the 6
	/// that "%I64d" and its terminator need.
	/// </summary>
	unsafe internal static uint FormatBufferLength(char* fmt)
	{
		uint len;
		uint numberOfSpecifiers;

		char* cursor0 = fmt;
		while (0 != *cursor0) ++cursor0;
		len = (uint)((cursor0-fmt)+1);
	 
		numberOfSpecifiers =0;

		char* cursor;
		UInt16 gc;
	
		cursor=fmt;
		while(0 != (gc = *cursor++)) if(0x25 == gc) ++numberOfSpecifiers;
		return len + numberOfSpecifiers * 3 + 1; 
	}

	unsafe internal static int gatol(char* cp)
	{
		// Parses base 10 with wcstol and discards where parsing stopped; gatoi does the same.
		return wcstol(cp,null,10);
	}

	unsafe internal static int gatoi(char* cp)
	{
		return wcstol(cp,null,10);
	}

	unsafe internal static char* gitoa(int value, char* str, int radix)
	{
		return _itow(value, str, radix);
	}

	unsafe internal static char* gltoa(int value, char* str, int radix)
	{
		return _ltow(value, str, radix);
	}

	unsafe internal static double gstrtod(char* cp, char** ep)
	{
		*_errno() = 0;
		return wcstod(cp, ep);
	}


	unsafe internal static uint gstrtoul(char* cp, char** ep, int _base)
	{
		return wcstoul(cp,ep,_base);
	}

	unsafe internal static int gstrtol(char *cp, char **ep, int _base)
	{
		return wcstol(cp,ep,_base);
	}

	unsafe internal static ulong gstrtoumax(char* cp, char** ep, int _base)
	{
		return wcstoul(cp,ep,_base);
	}

	/// <summary>
	/// Duplicates s into memory from malloc, which the caller must free; returns null if the
	/// allocation fails.
	/// </summary>
	unsafe internal static char* gstrdup(char* s)
	{
		char* s2 = s;
		
		while ( '\0' != *s2 ) s2++;

		// Asks for two bytes per character plus four, which covers the two-byte terminator with
		// room to spare: "abc" asks for 10 bytes and uses 8.
		char* r = (char*) malloc((uint)(((s2-s)<<1)+4));

		if (null != r) 
		{
			char* u = s;
	        char iChar;
			do
			{
				iChar = *u;
                *(u+(r-s)) = iChar;
				++u;
            } while (0 != iChar);
		}
		return r;
	}

	unsafe internal static char* gstrerror(int errnum)
	{
		return _wcserror(errnum);
	}                                  

	internal static void dummy()
	{
	}
	// END OF SECTION: unicode helper functions

	// START OF SECTION: Static Member Interface Routines

	internal static UInt32 _GetCurrentThreadId()
	{
		return GetCurrentThreadId() ;
	}

	/// <summary>
	/// Serves host requests on the calling thread until one ends the call. The loop ends on
	/// _Return_, on _ToString_, on a _MethodMatch_ after which Request reads _CallMethod_, or by
	/// the exception an _Error_ request raises. Name is used only in error messages, and RsltType
	/// only to convert returned pockets.
	/// </summary>
	unsafe internal static Object _MakeRequest(sTelsalinInterfaces* sdyalog,	ThreadMap* map,string Name,Type RsltType)
	{
		bool finished = false;
		Object result = null;
		while (!finished)
		{
			// uint.MaxValue is the Win32 infinite timeout, so each pass blocks until the host
			// signals.
			WaitForSingleObject(map->HostDone, uint.MaxValue);
			switch((ReqCode)(map->Request))
			{
				// Converts the returned pocket to RsltType, acknowledges with DONE and ends the
				// loop.
				case ReqCode._Return_    : result = PockToType(sdyalog,map->thePocket,-1,RsltType); map->Request = ReqCode.DONE; ReleaseSemaphore(map->ClientDone, 1, 0); finished = true; break;
				// Destroys the object behind netObjectHandle but keeps serving, because the outer
				// call is still pending.
				case ReqCode._Destructor_: _Destroy(map->netObjectHandle,1);        map->Request = ReqCode.ONDESTRUCTOR;      ReleaseSemaphore(map->ClientDone, 1, 0); break;
				case ReqCode._ToString_  : {
					Object e = null;
					// A nonzero map->Result means the host stored an exception, which is fetched
					// from ExceptionHandle. Otherwise a conversion failure is captured too, so
					// either is thrown only after the handshake below.
					if(map->Result!=0) e = GetSavedObject(map->ExceptionHandle); else try{ result   = PockToType(sdyalog,map->thePocket,-1,RsltType); }catch(Exception we){e = we;}
					map->Request = ReqCode.DONE;      ReleaseSemaphore(map->ClientDone, 1, 0); finished = true;
					// The extra wait lets the host signal once more before the exception leaves
					// this thread, so both sides finish the exchange in step.
					WaitForSingleObject(map->HostDone, uint.MaxValue);
					if(null!=e) throw((Exception)e);
				} break;
				case ReqCode._Load_      : map->ResultHandle = _Load(sdyalog,map->AsmHandle,map->TypeHandle,map->nthStack,&(map->PocketHandle),map) ; map->Request = ReqCode.ONLOAD;   ReleaseSemaphore(map->ClientDone, 1, 0); break;
				case ReqCode._MethodMatch_: {
					tagNET_FROM_APL* args = (tagNET_FROM_APL*)(map->pArgs);
					args->Result = _InvokeMethodMatch(sdyalog,args);
					// finished reads Request as it stands after _InvokeMethodMatch returns, before
					// it is overwritten with the acknowledgement; _CallMethod_ there ends the loop
					// with a null result.
					finished = ReqCode._CallMethod_ == map->Request;
					map->Request = ReqCode.ONMETHODMATCH;
					// Done is set in the argument block before ClientDone is released, so the
					// released side finds Result already stored.
					args->Done = 1;
					ReleaseSemaphore(map->ClientDone, 1, 0);
				} break;
				// Both property requests share the _InvokePropMatch lookup and the ONPROPERTY
				// acknowledgement.
				case ReqCode._GetProperty_:
				case ReqCode._SetPropMatch_: {
					tagNET_FROM_APL* args = (tagNET_FROM_APL*)(map->pArgs);
					args->Result = _InvokePropMatch(sdyalog,args);
					map->Request  = ReqCode.ONPROPERTY ;
					args->Done = 1;
					ReleaseSemaphore(map->ClientDone, 1, 0);
				} break;
				case ReqCode._CreateEnumerator_: map->ResultHandle = _EnumeratorCreate(map->netObjectHandle);                 map->Request = ReqCode.ONENUMERATORCREATE;  ReleaseSemaphore(map->ClientDone, 1, 0); break;
				case ReqCode._GetEnumerator_   : map->Result = _EnumeratorGetAll(sdyalog,map->netObjectHandle,&(map->thePocket));  map->Request = ReqCode.ONENUMERATOR;  ReleaseSemaphore(map->ClientDone, 1, 0); break;
				case ReqCode._CreateBaseObject_: map->Result = _CallBaseConstructor(sdyalog,map->netObjectHandle,map->FieldHandle,&(map->PocketHandle)) ; map->Request = ReqCode.ONBASECREATE; ReleaseSemaphore(map->ClientDone, 1, 0);break;
				case ReqCode._GetNthStackSection_: map->thePocket = _GetNthStackSection(sdyalog,map->nthStack) ; map->Request = ReqCode.ONTHSTACK; ReleaseSemaphore(map->ClientDone, 1, 0); break;
				case ReqCode._ToString_Object_: map->Result = __ToString(sdyalog,map->netObjectHandle,map->nthStack,&(map->thePocket));map->Request = ReqCode.ONTOSTRING; ReleaseSemaphore(map->ClientDone,1,0); break;
				case ReqCode._SetField_: map->Result = _SetField(sdyalog,map->netObjectHandle,map->FieldHandle, &(map->PocketHandle),map); map->Request = ReqCode.ONSETFIELD;ReleaseSemaphore(map->ClientDone, 1, 0); break;
				case ReqCode._SetProperty_: map->Result = _SetProperty(sdyalog,map->netObjectHandle,map->FieldHandle,&(map->PocketHandle),map,map->PropertyFlag); map->Request = ReqCode.ONSETPROP;ReleaseSemaphore(map->ClientDone, 1, 0); break;
				case ReqCode._GetProperty_Object_: map->Result = _GetProperty(sdyalog,map->netObjectHandle,map->FieldHandle,&(map->PocketHandle),map); map->Request = ReqCode.ONGOPROP;ReleaseSemaphore(map->ClientDone, 1, 0); break;
				case ReqCode._GetField_: map->Result = _GetField(sdyalog,map->netObjectHandle,map->FieldHandle,&(map->thePocket),map); map->Request = ReqCode.ONGETFIELD;ReleaseSemaphore(map->ClientDone, 1, 0); break;

				case ReqCode._OleOp_: map->Result = OleOp(sdyalog,map,map->nthStack); map->Request = ReqCode.ONOLEOP;ReleaseSemaphore(map->ClientDone, 1, 0); break;
				// Event dispatch reads its inputs from the argument block at pArgs instead of the
				// map's own fields, and does not end the loop.
				case ReqCode._DispatchEvent_: {
					tagNET_FROM_APL* cea = (tagNET_FROM_APL*)(map->pArgs);
					cea->Result = CallEvent(sdyalog, cea->Module, cea->Size, cea->Data, &(cea->Params));
					map->Request = ReqCode.ONDISPATCHEVENT;
					cea->Done = 1;
					ReleaseSemaphore(map->ClientDone, 1, 0);
				} break;

				case ReqCode._Error_: 
					{
						// The code is cleared before throwing so it does not carry over into the
						// next request on this map.
						int code = map->RequestCode;
						map->RequestCode = 0;
						if(code==(int)ReqCode._NotImplError_) throw new System.Exception("Attempt to use object out of scope");
						else if(code==(int)ReqCode._MethodNotFoundError_) throw new MissingMethodException("Method not found: "+Name);
						else throw new System.Exception("Generic Telsalin APL runtime error: "+Name);
					}

				// Unrecognised codes get no acknowledgement and no ClientDone release; the loop
				// just waits for the next signal.
				default: break;
			}
		}
		return result;
	}

	unsafe internal static void SetRequestResult(ThreadMap* map,Object result)
	{
		// A null result is stored as a zero handle; anything else is kept alive through
		// SaveObject.
		map->ResultHandle = null==result ? (void*) 0 : SaveObject(result) ;
	}

	/// <summary>
	/// Records an exception for the host as a saved handle with Result 0x5A, or clears both when e
	/// is null. _MakeRequest treats any nonzero Result on _ToString_ as a stored exception.
	/// </summary>
	unsafe internal static void SetRequestException(ThreadMap* map,Exception e)
	{
		if(null == e)
		{
			map->ExceptionHandle = (void*) 0 ;
			map->Result = 0 ;
		}
		else
		{
			map->ExceptionHandle = SaveObject(e);
			map->Result          = 0x5A ;
		}
	}

	/// <summary>
	/// Creates a ThreadSync for this map and keeps it reachable through map-&gt;handle, which
	/// _AbortNetThread later removes; returns 1.
	/// </summary>
	unsafe internal static int _CreateNetThread(sTelsalinInterfaces* sdyalog, void* vp)
	{
		ThreadSync tsc 		= new ThreadSync(sdyalog, (ThreadMap*)vp);
		((ThreadMap*)vp)->handle = SaveObject(tsc);
		return 0x1;
	}

	unsafe internal static int _AbortNetThread(void* vp)
	{
		// The saved object is removed and the map's handle zeroed before Abort runs, so the map no
		// longer refers to it whatever Abort does.
		Object obj = DeleteSavedObject(((ThreadMap*)vp)->handle); ((ThreadMap*)vp)->handle = (void*)0;
		return ((ThreadSync)obj).Abort(((ThreadMap*)vp)->ThreadID);
	}


	/// <summary>
	/// Sorts the objects behind handles and overwrites handles with the resulting order; up&gt;0
	/// passes op_LessThan first, otherwise op_GreaterThan first. Returns 0, or ReturnException's
	/// value if anything throws.
	/// </summary>
	unsafe internal static int _SortRefArray(
		sTelsalinInterfaces* sdyalog, 
		void** handles,
		UInt32 len,
		int up)
	{
		try
		{
			if (len >= 2)
			{
				Object[] 	myObject 	= new Object[len];
				int[] 		myIndices	= new int[len];
				int			index; 
        
				for ( index=0; index<len; index++ )
				{
					myIndices[index]=index;
					myObject[index]=Module1.GetSavedObject(handles[index]);
				}

        
				// The operators come from the first element's type only; GetMethod returns null
				// when that type declares no operator of that name.
				Type FirstType = myObject[0].GetType();
				
				RefComparer comp = new RefComparer(
					myObject, 
					FirstType.GetMethod(up>0 ? "op_LessThan" : "op_GreaterThan"),
					FirstType.GetMethod(up>0 ? "op_GreaterThan" : "op_LessThan")
					);

				Array.Sort(myIndices,comp);
            
				// Each slot receives the original position of the object sorted into it, cast to a
				// pointer, not a handle.
				for ( index=0; index<len; index++ ) handles[index] = (void*)myIndices[index];
			} else 
			{
				// A single element is already in order, so position 0 is written; with len 0 the
				// array is left untouched.
				if(len == 1)
					handles[0] = (void*)0;
			}
		}
		catch ( Exception e ) 
		{
			return  Module1.ReturnException(sdyalog, e);
		}

		return 0;
	}

	unsafe internal static void* _EnumeratorCreate(void* handle)
	{
		void* pRsltHandle;
		// Returns a saved handle to the object's enumerator, or 0 when the object is not
		// IEnumerable.
		Object objTmp = GetSavedObject(handle);
		pRsltHandle = (void*)0;
		if(typeof(IEnumerable).IsInstanceOfType(objTmp)){
			pRsltHandle = SaveObject(((IEnumerable)objTmp).GetEnumerator());
		}
		return pRsltHandle;
	}

	unsafe internal static int _EnumeratorGetNext(sTelsalinInterfaces* sdyalog, void* handle, LOCALP* lp)
	{
		// Advances once: returns 1 and writes Current to lp, or returns 0 and leaves lp unchanged
		// at the end.
		int more;
		IEnumerator myEnumerator = (IEnumerator) GetSavedObject(handle);
		more = myEnumerator.MoveNext() ? 1 : 0 ;

		if (0!=more)
		{
			*lp   = ObjectToPock(sdyalog,myEnumerator.Current);
		}

		return more ;
	}

	unsafe internal static int 	_EnumeratorGetAll(sTelsalinInterfaces* sdyalog, void* handle, LOCALP* lp)
	{
		ArrayList al;
		// Drains the enumerator into an array, writes that array to lp and returns its length.
		IEnumerator myEnumerator = (IEnumerator) GetSavedObject(handle);

		al = new ArrayList(16);

		// If MoveNext or Current throws, the exception is displayed and the elements gathered so
		// far are still returned.
		try{
			while(myEnumerator.MoveNext())
			{
				al.Add(myEnumerator.Current);
			}
		}
		catch(Exception e)
		{
			_DisplayException(sdyalog,e,0);
		}
		Array ar = al.ToArray();
		*lp = ObjectToPock(sdyalog,ar);
		return ar.Length;
	}

	// END OF SECTION: Static Member Interface Routines

	// START OF SECTION: AddAPLSupport section

	internal static XmlNode GetNodeByName(XmlDocument Doc,XmlNode top,string name)
	{
		// Returns the first child whose name matches exactly and case-sensitively, or creates and
		// appends an empty element of that name, so callers always get a node.
		int i;
		XmlNodeList theNodes = top.ChildNodes;
		
		for(i=0 ;i < theNodes.Count ; i++)
			if(0==String.Compare(theNodes.Item(i).Name,name))
				return theNodes.Item(i);

		XmlNode child = Doc.CreateElement(name) ;
		top.AppendChild(child);
		return child;
	}


	internal static XmlAttribute GetAttributeByName(XmlNode node,string name)
	{
		// Returns null when the attribute is absent.
		return node.Attributes[name];
	}

	internal static XmlNode GetConfigurationNode(XmlDocument Doc,string name)
	{
		// Gets or creates configuration, then configuration/name.
		XmlNode top = GetNodeByName(Doc,Doc,"configuration");
		return GetNodeByName(Doc,top,name);
	}

	internal static XmlNode GetCompilersNode(XmlDocument Doc,string root)
	{		
		// Gets or creates configuration/root/compilers, with a compilation level in between for
		// system.web.
		XmlNode top   = GetNodeByName(Doc,Doc,"configuration");
		XmlNode parent= GetNodeByName(Doc,top,root);
		
		if(0==String.Compare(root,"system.web"))
			parent = GetNodeByName(Doc,parent,"compilation");
		return GetNodeByName(Doc,parent,"compilers");
	}

	internal static int ChangeExtensionInNode(XmlDocument Doc,XmlNode compilers, XmlNode compiler, string extension)
	{
		// Adds language, extension and type attributes to compiler, or to a new element when it is
		// null, and appends it to compilers. Append replaces a same-named attribute and
		// AppendChild moves an existing child to the end, so a found entry is rewritten in place
		// of being duplicated.
		if(null==compiler)
		    compiler = Doc.CreateElement("compiler");
		XmlAttribute  xmlType, xmlExt ;
		XmlAttribute xmlLanguage = Doc.CreateAttribute("language");
		xmlLanguage.Value = "telsalin";
		        
		compiler.Attributes.Append(xmlLanguage);

		xmlExt = Doc.CreateAttribute("extension");
		xmlExt.Value = extension;
		        
		compiler.Attributes.Append(xmlExt);

		xmlType = Doc.CreateAttribute("type");
	   
		// An assembly-qualified type name with a fixed version and public key token.
		xmlType.Value = "Telsalin.Compiler.TelsalinCodeProvider,dyalogprovider,Version=11.0.1.0,Culture=neutral,PublicKeyToken=eb5ebc232de94dcf" ;
		
		compiler.Attributes.Append(xmlType);
		
		compilers.AppendChild(compiler);

		return 1;
	}

	internal static int ChangeExtensionInCompilerNode(XmlDocument Doc,string root,string ext)
	{
		// Finds the first compiler element whose language and extension already match. Found or
		// not, ChangeExtensionInNode then writes the entry, so repeated runs keep one entry per
		// extension.
		int i ;
		XmlNode compilers = GetCompilersNode(Doc,root);
		XmlNodeList theCompilers = compilers.ChildNodes;
		XmlNode compiler = null;
		for(i=0; i < theCompilers.Count && null==compiler; ++i)
		{
			if(0==String.Compare(theCompilers.Item(i).Name,"compiler"))
			{
				XmlAttribute attL,attE;
				attL = theCompilers.Item(i).Attributes["language"] ;
				attE = theCompilers.Item(i).Attributes["extension"];
				if(0==String.Compare(attL.Value,"telsalin") && 0 == String.Compare(attE.Value,ext))
					compiler = theCompilers.Item(i);
			}
		}
		ChangeExtensionInNode(Doc,compilers,compiler,ext);
		return 1;
	}

	internal static int ChangeDebugAttribute(XmlDocument Doc)
	{
		// Sets debug to true on system.web/compilation, reached as the parent of the compilers
		// node, so both elements are created if missing.
		XmlNode Compiler	= GetCompilersNode(Doc,"system.web");
		XmlNode Compilation = Compiler.ParentNode;
		XmlAttribute Attrib = Compilation.Attributes["debug"];
		if (null == Attrib)
		{
			Attrib = Doc.CreateAttribute("debug");
			Compilation.Attributes.Append(Attrib);
		}
		  
		Attrib.Value = "true";
		return 1;
	}

	internal static int ChangeImpersonationAttribute(XmlDocument Doc)
	{
		// Sets userName to SYSTEM on system.web/processModel, creating the elements and the
		// attribute as needed.
		XmlNode Config = GetConfigurationNode(Doc,"system.web");

		XmlNode ProcessModel = GetNodeByName(Doc,Config,"processModel");
		XmlAttribute Attrib = ProcessModel.Attributes["userName"];
		if (null == Attrib)
		{
			Attrib = Doc.CreateAttribute("userName");
			ProcessModel.Attributes.Append(Attrib);
		}

		Attrib.Value = "SYSTEM";
		return 1;
	}

	internal static int AddSupportToConfigFile(string file, int debug)
	{
		// Registers .apl and .dws under both system.web and system.codedom. The debug and
		// process-identity changes apply only when debug is nonzero, and the result is saved over
		// the same file.
		XmlDocument config = new XmlDocument();
		// A null XmlResolver keeps Load from fetching external resources such as DTDs that the
		// file references.
		config.XmlResolver = null;

		config.Load(file);

		ChangeExtensionInCompilerNode(config,"system.web"  ,".apl");
		ChangeExtensionInCompilerNode(config,"system.web"  ,".dws");

		ChangeExtensionInCompilerNode(config,"system.codedom"  ,".apl");
		ChangeExtensionInCompilerNode(config,"system.codedom"  ,".dws");

		if(0!=debug)
		{
			ChangeDebugAttribute(config);
 			ChangeImpersonationAttribute(config);
		}

		config.Save(file);

		return 1;
	}

	internal static FileInfo[] GetInstalledConfigFiles(int is64bit)
	{
		// Collects machine.config from the config folder of each v2* subdirectory of the install
		// directory; a folder with no single match adds nothing.
		DirectoryInfo dir = GetNetInstallDir(is64bit);
		FileInfo[] rslt = new FileInfo[0];
		int i;

		DirectoryInfo[] allv2DirInfos = dir.GetDirectories("v2*");
		
		for(i=0 ; i < allv2DirInfos.Length ; i++)
		{
			DirectoryInfo[] tmpDirInfos = allv2DirInfos[i].GetDirectories("config");
			FileInfo[] tmpFileInfos ;
			if(1==tmpDirInfos.Length)
			{
				tmpFileInfos=tmpDirInfos[0].GetFiles("machine.config");
				if(1==tmpFileInfos.Length)
				{
					// The array grows by one per file found, by copying into a new array.
					FileInfo[] newFileInfos = new FileInfo[rslt.Length+1];
					rslt.CopyTo(newFileInfos,0);
					newFileInfos[rslt.Length ]=tmpFileInfos[0] ;
					rslt=newFileInfos ;
				}
			}
		}
		
		return rslt;
	}

	internal static int _AddAPLSupport(int is64bit)
	{
		// Returns 1 when every file was updated, or 0 at the first exception; files saved before
		// the failure keep their changes. Debug is always passed as 0.
		int i;
		FileInfo[] fis ;

		try{
			fis=GetInstalledConfigFiles(is64bit);

			for(i=0 ; i < fis.Length ; i++)
				AddSupportToConfigFile(fis[i].FullName,0);
		}
		catch(Exception)
		{return 0;}
		
		return 1;
	}

	/// <summary>
	/// The install handle is ignored; the two entry points differ only in the flag passed on to
	/// GetNetInstallDir.
	/// </summary>
	unsafe internal static int AddAPLSupport(void* hInstall) { return _AddAPLSupport(0); }	
	unsafe internal static int AddAPLSupport64(void* hInstall){ return _AddAPLSupport(1); }	
	
	// END OF SECTION: AddAPLSupport section
}
