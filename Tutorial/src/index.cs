/*
 * An ASP.NET control whose rendering and five string properties have no logic of their own. Each
 * one passes its member name, the per-instance field and its argument to Call on a single static
 * ToDyalog. That shared object is built in the static constructor, so it exists before any
 * instance member runs.
 */
using System.Runtime.CompilerServices;

using Bridge;





namespace Tutorial

{
    public class index : System.Web.UI.Control

    {

        static ToDyalog tutorial_index;
        int __donotuse__ToDyalog;





        private int __nb4e08a37812e71d5a920cacb() {

            return __donotuse__ToDyalog;

        }

        

        public index() {

            

            

            

        }

        

        static index() {

            // Runs once per type, before first use. It gives the shared object the executing
            // assembly, this class's full name and its Type.
            tutorial_index = new ToDyalog(System.Reflection.Assembly.GetExecutingAssembly(), "Tutorial.index",1,typeof(Tutorial.index),null,null);






        }

        

        protected override void Render(System.Web.UI.HtmlTextWriter output) {
            // Unlike the property calls, the property-name and return-type arguments are null, and
            // any result is ignored.
            tutorial_index.Call("Render",null,this.__donotuse__ToDyalog,output,null);}

        /// <summary>
        /// Gives code outside the class a way to reach Control's own Render, which the override
        /// above does not call.
        /// </summary>
        public virtual void __na36643f550c126d906f87486(System.Web.UI.HtmlTextWriter e) {base.Render(e);}
        
        public string Directory {
            get {

                // Getters pass no argument and the expected type. The cast throws
                // InvalidCastException if the result is neither a string nor null.
                return (string)tutorial_index.Call("get_Directory","Directory",__donotuse__ToDyalog,null,typeof(string));
                

            }
            set {

                // Setters pass the new value and a null type.
                tutorial_index.Call("set_Directory","Directory",__donotuse__ToDyalog,value,null);
                

            }
        }

        public string ExplanationFile {
            get {

                return (string)tutorial_index.Call("get_ExplanationFile","ExplanationFile",__donotuse__ToDyalog,null,typeof(string));
                

            }
            set {

                tutorial_index.Call("set_ExplanationFile","ExplanationFile",__donotuse__ToDyalog,value,null);
                

            }
        }

        public string PageBack {
            get {

                return (string)tutorial_index.Call("get_PageBack","PageBack",__donotuse__ToDyalog,null,typeof(string));
                

            }
            set {

                tutorial_index.Call("set_PageBack","PageBack",__donotuse__ToDyalog,value,null);
                

            }
        }

        public string PageFile {
            get {

                return (string)tutorial_index.Call("get_PageFile","PageFile",__donotuse__ToDyalog,null,typeof(string));
                

            }
            set {

                tutorial_index.Call("set_PageFile","PageFile",__donotuse__ToDyalog,value,null);
                

            }
        }

        public string bgcolor {
            get {

                return (string)tutorial_index.Call("get_bgcolor","bgcolor",__donotuse__ToDyalog,null,typeof(string));
                

            }
            set {

                tutorial_index.Call("set_bgcolor","bgcolor",__donotuse__ToDyalog,value,null);
                

            }
        }


}}
