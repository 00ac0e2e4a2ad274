using Foundation;
using ObjCRuntime;
using System.Reflection;
using WebKit;
using Dalvabex.Common.Infrastructure;
using ui.brain.Brains;

namespace mac
{
	/// <summary>
	/// Bridge object that DidClearWindowObject installs as a JavaScript window global; WebView
	/// routes calls on it that match no exported selector through
	/// InvokeUndefinedMethodFromWebScript.
	/// </summary>
	public class JavaScriptDelegate : NSObject, IWebFrameLoadDelegate
	{

		private LoggingContext _loggingContext;

		private IBrain _uiBrain;
		
		private string _name;

		/// <summary>
		/// JavaScriptDelegate which is exposed to javascript to make polymorphic calls into the IBrain interface
		/// </summary>
		/// <param name="loggingContext">What to log to</param>
		/// <param name="uiBrain">Backend code which implements the UI advice</param>
		/// <param name="name">Name of object provided to JavaScript</param>
		public JavaScriptDelegate(LoggingContext loggingContext, IBrain uiBrain, string name)
		{
			_loggingContext = loggingContext;
			_uiBrain = uiBrain;
			_name = name;
		}

		[Export("invokeUndefinedMethodFromWebScript:withArguments:")]
		public NSObject InvokeUndefinedMethodFromWebScript(string methodName, params NSObject[] nsArgs)
		{
			using (var log = new MethodLogging(_loggingContext, "InvokeUndefinedMethodFromWebScript"))
			{
				var type = _uiBrain.GetType();
				// Lookup is by name on the brain's runtime type, public methods only; an
				// overloaded name makes GetMethod throw AmbiguousMatchException.
				var method = type.GetMethod(methodName);

				if (method == null)
				{
					log.Log(LogLevel.ERROR, "Method: " + methodName + " does not exist on object type " + type.ToString());

					// Return to JS as in-line as we called the IBrain object, any exceptions will be sent to JavaScript
					return null;
				}

				log.Log(LogLevel.DEBUG, "Calling Method: " + methodName + " on object type " + type.ToString());

				// WebKit for ObjC relies on NSObjects but we really want to be calling into C# types, translate these for the moment.
				// If for some reason we can't convert them to strings, I suspect there should be a bigger issue somewhere, so instead of catching we really just want
				// to let things unwind away.

				// (Convenience object to avoid allocation up above) Evaluates to null if there are no args being supplied, otherwise we'll populate with strings
				object[] methodArgs = null;
				// Every argument reaches the brain as a string, so target methods must take only
				// string parameters, with counts matching or Invoke throws.
				if (nsArgs.Length != 0)
				{
					methodArgs = new object[nsArgs.Length];
					var index = 0;
					foreach (var objArg in nsArgs)
					{
						methodArgs[index++] = objArg.ToString();
					}
                }

                var methodResult = method.Invoke(_uiBrain, methodArgs);

                // Void methods and null results both come back to JavaScript as null; anything
                // else arrives as its ToString text.
                return (methodResult != null) ? new NSString(methodResult.ToString()) : null;
			}
		} // InvokeUndefinedMethodFromWebScript

		/// <summary>
		/// Install the global object when the window is ready for JavaScript functions to be called.
		/// </summary>
		[Export("webView:didClearWindowObject:forFrame:")]
		public void DidClearWindowObject(WebView sender, WebScriptObject windowScriptObject, WebFrame frame)
		{
			using (var log = new MethodLogging(_loggingContext, "DidClearWindowObject"))
			{
				// Install window global named (IBrain) when needed by app
				log.Log(LogLevel.DEBUG, "Adding service to script object");
				// Runs each time WebKit clears the window object, so the global is re-added after
				// every page load.
				windowScriptObject.SetValueForKey(this, new NSString(_name));
			}
		} // DidClearWindowObject
	} // JavaScriptDelegate
} // mac
