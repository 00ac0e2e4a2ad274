using Dalvabex.Common.Infrastructure;
using ui.brain.Messages;
using Foundation;

namespace ui.brain.Brains
{
	/// <summary>
	/// Callback for OpenRestoreFolderBrowser; it receives the picked folder and the caller's
	/// logging context.
	/// </summary>
	public delegate void HandleRestoreFolderSelectedDelegate(LoggingContext loggingContext, string selectedFolder);
    /// <summary>
    /// Callback for OpenProtectFolderBrowser; its last three parameters match that method's object
    /// parameters by name and type, so they can be passed back unchanged.
    /// </summary>
    public delegate void HandleProtectFolderSelectedDelegate(LoggingContext loggingContext, string selectedFolder, object categoryNameString, object categoryExtensionsString, object isInclusionRule);
    /// <summary>
    /// Since the platform throws the Brains around in places, it isn't considered reliable to use anything platform specific 
    /// inside IBrain, consequently this puppet exists as a set of operations IBrain can use to trigger things which are platform 
    /// specific.
    /// </summary>
    public interface IBrainPuppet
    {
        /// <summary>
        /// Read before closing; DontRequireCloseConfirmation turns the prompt off.
        /// </summary>
        bool RequireCloseConfirmation { get; }
		
        void InvokeFrontEndAction(LoggingContext loggingContext, BaseBrainUIMessage message);

        void CopyToClipboard(LoggingContext loggingContext, string text);

        void OpenSupport(LoggingContext loggingContext, string url);

        /// <summary>
        /// Turns off the confirmation presented when a user closes the App (or closes the Client Window).
        /// </summary>
        /// <param name="loggingContext"></param>
		void DontRequireCloseConfirmation(LoggingContext loggingContext);

        void OpenFdaPreferences(LoggingContext loggingContext);

        string GetApplicationMainBundleId(LoggingContext loggingContext);

        void OpenFinderForFdaDrag(LoggingContext loggingContext);

        /// <summary>
        /// Closes the App and its protection capabilities entirely.
        /// </summary>
        /// <param name="loggingContext"></param>
        void CloseApp(LoggingContext loggingContext);

        /// <summary>
        /// The chosen folder is reported through the callback, not as a return value.
        /// </summary>
        void OpenRestoreFolderBrowser(LoggingContext loggingContext, HandleRestoreFolderSelectedDelegate callback);

        void OpenProtectFolderBrowser(LoggingContext loggingContext, HandleProtectFolderSelectedDelegate callback, object categoryNameString, object categoryExtensionsString, object isInclusionRule);

        void RestartApplication(LoggingContext loggingContext);

        void UpdateClient(LoggingContext loggingContext);

        void VisitWebsiteLink(LoggingContext loggingContext);

        void ViewLicenseTermsOfServices(LoggingContext loggingContext);
    }
}
