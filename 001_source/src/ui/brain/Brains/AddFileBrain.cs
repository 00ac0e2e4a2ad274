using ui.brain.Messages;
using Dalvabex.Common.Infrastructure;

namespace ui.brain.Brains
{
    /// <summary>
    /// This is the brain for the add files page.
    /// </summary>
    public class AddFileBrain : BrainBase, IBrain
    {
        /// <summary>
        /// Constructor for the brain
        /// </summary>
        /// <param name="loggingContext">Our logging context</param>
        /// <param name="protectionService">Our proxy class to talk to the protection service</param>
        /// <param name="brainApplicationContext">The context that holds common object accessible to all brains</param>
        public AddFileBrain(LoggingContext loggingContext, ui.brain.ProtectionService.IProtectionService protectionService, BrainApplicationContext brainApplicationContext)
            : base(loggingContext, protectionService, brainApplicationContext)
        {
        }
    }
}
