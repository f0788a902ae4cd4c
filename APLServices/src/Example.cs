/*
 * Exposes a web service whose Add method passes both integers by name to one static bridge object
 * and converts what comes back to Int32.
 */
using System;
using System.Web.Services;
using Bridge;

namespace APLServices
{
	public class Example : System.Web.Services.WebService
	{
		static ToDyalog aplpp = new ToDyalog(System.Reflection.Assembly.GetExecutingAssembly(),"APLServices.Example",1,typeof(Example),null,null);
		private int instance;
private int __nb4e08a37812e71d5a920cacb(){return instance;}

		static Example()
		{
			InitializeStatic();
		}

		private static void InitializeStatic()
		{
		}

		[WebMethod]
		public Int32 Add(Int32 arg1,Int32 arg2)
		{
			// Convert.ChangeType throws if the bridge returns something that cannot become an
			// Int32.
			return (Int32)Convert.ChangeType(aplpp.Call("Add",null,instance,new object[]{arg1,arg2},typeof(Int32)),typeof(Int32));
		}
	}
}
