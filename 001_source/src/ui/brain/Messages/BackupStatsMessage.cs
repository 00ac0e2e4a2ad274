/*
 * Sends the catalog's current usage in bytes and protected-file count to the UI as an
 * UPDATE_BACKUP_STATS message, optionally with a quota.
 */
namespace ui.brain.Messages
{
   using Dalvabex.Client.Infrastructure.ProtectionService;
   using Newtonsoft.Json.Linq;

   public class BackupStatsMessage : BaseBrainUIMessage
   {
      public BackupStatsMessage() : base(MessageType.UPDATE_BACKUP_STATS) { }

      protected override JObject DataPayload
      {
         get
         {
            JObject outerMessage = base.DataPayload;

            JObject catalogSummary = new JObject();
            // CatalogSummary must be set before the payload is read.
            catalogSummary["currentUsageSizeBytes"] = CatalogSummary.CurrentUsageSizeBytes;
            catalogSummary["numberOfFilesProtected"] = CatalogSummary.NumberOfFilesProtected;

            // quotaBytes is left out entirely, not sent as zero, when ShowQuota is false.
            if (this.ShowQuota)
               catalogSummary["quotaBytes"] = QuotaBytes;

            JObject dataBlock = new JObject();
            dataBlock["catalogSummary"] = catalogSummary;

            // Replaces the data entry the base built, so values in the inherited Data field are
            // not sent.
            outerMessage["data"] = dataBlock;

            return outerMessage;
         }
      }

      public CatalogSummary CatalogSummary { get; set; }

      public bool ShowQuota { get; set; }

      public long QuotaBytes { get; set; }
   }
}
