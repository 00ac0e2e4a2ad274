using System.Reflection;
using Dalvabex.Common.Infrastructure;
using Foundation;
using ObjCRuntime;
using ui.brain.Brains;
using ui.brain.Helpers;
using WebKit;

namespace mac
{
    /// <summary>
    /// Bridges WebKit script messages to IBrain. The message name picks a public method on the
    /// brain's runtime type by reflection, and a non-empty body becomes that method's single string
    /// argument.
    /// </summary>
    public class BrainWkScriptMessageHandler : WKScriptMessageHandler
    {
        /// <summary>
        /// BrainWkScriptMessageHandler constructor.  This is how a WKScriptMessageHandler works.  The instance is added to the WKWebViewController as a MessageHandler.  The JS goes through that to get put through the IBrain interface.
        /// </summary>
        public BrainWkScriptMessageHandler(IBrain brain)
        {
            _brain = brain;
        }

        private IBrain _brain;

        /// <summary>
        /// Handles messages from the WebView by calling into the brain.
        /// </summary>
        /// <param name="userContentController"></param>
        /// <param name="message"></param>
        public override void DidReceiveScriptMessage(WebKit.WKUserContentController userContentController, WebKit.WKScriptMessage message)
        {
            LoggingContext logContext = new LoggingContext(true, LoggingContexts.HYBRID_APP_COMMUNICATION, "MyWkScriptMessageHandler.DidReceiveScriptMessage");
            using (var log = new MethodLogging(logContext, "BrainWkScriptMessageHandler.DidReceiveScriptMessage"))
            {
                var type = _brain.GetType();
                // GetMethod(string) matches by name only and finds public static or instance
                // methods. An overloaded name throws AmbiguousMatchException here instead of
                // returning null.
                var method = type.GetMethod(message.Name);

                if (method == null)
                {
                    log.Log(LogLevel.ERROR, "Method: " + message.Name + " does not exist on object type " + type.ToString());

                    // Return to JS as in-line as we called the IBrain object, any exceptions will be sent to JavaScript
                    return;
                }


                log.Log(LogLevel.DEBUG, "Calling Method: " + message.Name + " on object type " + type.ToString());

                // WebKit for ObjC relies on NSObjects but we really want to be calling into C# types, translate these for the moment.
                // If for some reason we can't convert them to strings, I suspect there should be a bigger issue somewhere, so instead of catching we really just want
                // to let things unwind away.
                // (Convenience object to avoid allocation up above) Evaluates to null if there are no args being supplied, otherwise we'll populate with strings
                object[] methodArgs = null;
                var body=message.Body.ToString();
                // An NSNull or empty body means a call with no arguments. Invoke with null args
                // only matches a parameterless method, and any other body needs a method taking
                // exactly one string.
                if (!(message.Body is NSNull) && !string.IsNullOrEmpty(body))
                {
                    methodArgs = new object[1];
                    methodArgs[0] = message.Body.ToString();

                }

                // Exceptions thrown by the brain method come out wrapped in
                // TargetInvocationException and are not caught in this method.
                method.Invoke(_brain, methodArgs);
            }
        }
    }
}
