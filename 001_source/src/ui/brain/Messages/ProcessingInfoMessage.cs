/*
 * Builds a progress update from three settable parts: the file being processed, transfer
 * statistics and the scanner context. The payload getter copies selected fields from each part
 * into its own nested object under data. All three properties must be assigned before the payload
 * is read.
 */
using Dalvabex.API;
using Newtonsoft.Json.Linq;

namespace ui.brain.Messages
{
  public class ProcessingInfoMessage : BaseBrainUIMessage
  {
    public FileProcessingInformation CurrentFile { get; set; }
    public TransferProcessingInformation TransferInfo { get; set; }
    public ScannerContext ScannerContext { get; set; }

    protected override JObject DataPayload
    {
      get
      {
        // If CurrentFile, TransferInfo or ScannerContext is null, the member access here or below
        // throws a NullReferenceException.
        var currentfile = new JObject();
        currentfile["fileName"] = CurrentFile.FileName;
        currentfile["fileSizeBytes"] = CurrentFile.FileSizeBytes;

        var transferinfo = new JObject();
        transferinfo["currentTransferSpeedBytesPerSecond"] = TransferInfo.CurrentTransferSpeedBytesPerSecond;
        transferinfo["estimatedTransferBytesRemaining"] = TransferInfo.EstimatedTransferBytesRemaining;
        // The JSON key is shorter than the source property name. The value is the seconds estimate
        // based on the current transfer speed.
        transferinfo["estimateOfSecondsRemaining"] = TransferInfo.EstimateOfTimeRemainingBasedOnCurrentTransferSpeedSeconds;
        transferinfo["filesRequiringTransfer"] = TransferInfo.FilesRequiringTransfer;

        var scannerContext = new JObject();
        // The scanner status enum is sent by name, not by number.
        scannerContext["scannerStatus"] = ScannerContext.ScannerStatus.ToString();

        var data = new JObject();
        data["currentFileBeingProcessed"] = currentfile;
        data["transferProcessingInformation"] = transferinfo;
        data["scannerContext"] = scannerContext;

        return new JObject()
        {
          {"type", MessageType.ToString() },
          {"data", data }
        };
      }
    }

    public ProcessingInfoMessage() : base(MessageType.UPDATE_PROCESSING_INFO)
    {
    }
  }

}
