using System;
using Dalvabex.Common.Infrastructure;
using ui.brain.Brains;
using ui.brain.ProtectionService;

namespace ui.brain
{
        /// <summary>
        /// Mutable width and height pair. The same instances are passed to every ShowForm call, so
        /// a receiver that changes one changes it for every later form.
        /// </summary>
        public class Size
        {
                public int Width;
                public int Height;

                public Size(int width, int height)
                {
                        Width = width;
                        Height = height;
                }
        }

	/// <summary>
	/// This class will collect all callback functions able to shutdown the app, show a form, etc.
	/// Please keep this class device pure.
	/// </summary>
	public class BrainApplicationContext
	{
              	/// <summary>
              	/// Invoked without a null check, so it must be assigned before any Show*Form method
              	/// runs. The arguments are the brain, the initial window size and the minimum
              	/// window size.
              	/// </summary>
              	public Action<LoggingContext, IBrain, Size, Size> ShowForm { get; set; }

		/// <summary>
                /// First parameter of type LoggingContext.
                /// Second parameter of type int, signifying the exit code.
                /// </summary>
		public Action<LoggingContext,int> Exit { get; set; }

                /// <summary>
                /// Optional: DiscoverProxyAndSendToService does nothing while this is null.
                /// </summary>
                public Action<LoggingContext, IProtectionService> DiscoverProxy { get; set; }

		/// <summary>
		/// One minimum size is shared by every form, and no default size here is below 600 by 400.
		/// </summary>
		private Size _minWindowSize = new Size(600, 400);
                private Size _defaultMainWindowSize = new Size(1110, 615);
                private Size _defaultActivationWindowSize = new Size(600, 600);
                private Size _fdaInstructionsWindowSize = new Size(1110, 650);
                private Size _defaultServiceCommunicationErrorWindowSize = new Size(600, 400);
		
                public void ShowMainForm(LoggingContext loggingContext, IProtectionService protectionService)
                {
                        // The brain is disposed as soon as ShowForm returns, so ShowForm must not
                        // keep using it after returning.
                        using (MainBrain mainBrain = new MainBrain(loggingContext, protectionService, this))
                        {
                                // Use larger window size if we're on macOS (Darwin) and Full Disk Access has not been granted on the device yet
                                Size windowSize = Dalvabex.Client.Infrastructure.Helpers.MacOsFullDiskAccessHelpers.NeedToShowFdaModal(loggingContext)
                                                        ? _fdaInstructionsWindowSize
                                                        : _defaultMainWindowSize;

                                this.ShowForm(loggingContext, mainBrain, windowSize, _minWindowSize);
                        }
                }

                public void ShowActivationForm(LoggingContext loggingContext, IProtectionService protectionService, Dalvabex.Client.Infrastructure.DeviceActivation.ActivationConfiguration activationConfiguration, bool isSilent)
                {
                        ActivationBrain activationBrain = new ActivationBrain(loggingContext, protectionService, this, activationConfiguration, isSilent);

                        // Use larger window size if we're on macOS (Darwin) and Full Disk Access has not been granted on the device yet
                        Size windowSize = Dalvabex.Client.Infrastructure.Helpers.MacOsFullDiskAccessHelpers.NeedToShowFdaModal(loggingContext)
                                                ? _fdaInstructionsWindowSize
                                                : _defaultActivationWindowSize;

                        this.ShowForm(loggingContext, activationBrain, windowSize, _minWindowSize);
                }

                public void ShowServiceCommunicationErrorForm(LoggingContext loggingContext, IProtectionService protectionService)
                {
                        ServiceCommunicationErrorBrain serviceCommunicationErrorBrain = new ServiceCommunicationErrorBrain(loggingContext, protectionService, this);

                        // No Full Disk Access check here, so this form always opens at 600 by 400.
                        this.ShowForm(loggingContext, serviceCommunicationErrorBrain, _defaultServiceCommunicationErrorWindowSize, _minWindowSize);
                }

                public void DiscoverProxyAndSendToService(LoggingContext loggingContext, IProtectionService protectionService)
                {
                        this.DiscoverProxy?.Invoke(loggingContext, protectionService);
                }
	}
}
