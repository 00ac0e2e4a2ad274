/*
 * Brain for the service-communication error screen: it uses BrainBase behaviour unchanged and only
 * supplies the page route that Window appends to the temp web-app path.
 */
using System.Runtime.InteropServices;

using ui.brain.ProtectionService;
using Dalvabex.Common.Infrastructure;

namespace ui.brain.Brains
{
    [ComVisible(true)]
    public class ServiceCommunicationErrorBrain : BrainBase, IBrain
    {
        public override string Page
        {
            get
            {
                // With ApplicationLang "en" this yields
                // index.html#/service-communication-error?lang=en.
                return "index.html#/service-communication-error" + "?lang=" + ApplicationLang;
            }
        }

        public ServiceCommunicationErrorBrain(LoggingContext loggingContext, IProtectionService protectionService, BrainApplicationContext brainApplicationContext)
        : base(loggingContext, protectionService, brainApplicationContext)
        {
        }

        public override void HandleSetUiReady(LoggingContext loggingContext)
        {
            base.HandleSetUiReady(loggingContext);
        }
    }
}
