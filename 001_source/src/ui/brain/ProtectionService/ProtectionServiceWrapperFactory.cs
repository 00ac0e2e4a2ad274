namespace ui.brain.ProtectionService
{
   using Dalvabex.API;
   using Dalvabex.Client.Infrastructure.Notifier;
   using Dalvabex.Client.Infrastructure.ProtectionService;
   using Dalvabex.Common.Infrastructure;
   using Dalvabex.Common.Infrastructure.Messaging;
   using Dalvabex.Common.Infrastructure.Messaging.Restore;
   using Dalvabex.Client.Infrastructure;
   using Dalvabex.Common.Infrastructure.Configuration;
   using ui.brain.Brains;

   /// <summary>
   /// Provides a static singleton instance of the Protection Service.
   /// </summary>
   public static class ProtectionServiceWrapperFactory
   {
      /// <summary>
      /// Gets or sets the protection service.
      /// </summary>
      /// <value>The protection service.</value>
      public static IProtectionService ProtectionService { get; set; }

      /// <summary>
      /// Gets the wrapper.
      /// </summary>
      /// <returns>An instance of the protection service.</returns>
      public static IProtectionService GetWrapper(LoggingContext loggingContext)
      {
         // When a service has been assigned, that shared instance is returned and loggingContext
         // is ignored.
         if (ProtectionService != null)
            return ProtectionService;

         // The new wrapper is not stored, so each call without an assigned service creates a
         // separate instance.
         return new ProtectionServiceWrapper(loggingContext);
      }
   }
}
