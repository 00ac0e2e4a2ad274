/*
 * Sends the UI recent processing sets and jobs under an UPDATE_RECENT_ACTIVITY type. DataPayload
 * builds the whole object itself and turns each list into an array of objects under data. Ids,
 * statuses and job types go out as strings, while counts and flags stay as JSON numbers and
 * booleans.
 */
using System.Collections.Generic;
using Dalvabex.API;
using Newtonsoft.Json.Linq;

namespace ui.brain.Messages
{
    public class RecentActivityMessage : BaseBrainUIMessage
    {
		#region Public Properties
		public List<ProcessingSet> ProcessingSets {get; set;}
		public List<JobInfo> JobInfos {get; set;}
		/// <summary>
		/// The keys inside each element keep PascalCase, unlike the camelCase keys of the outer
		/// object, so the UI must read them exactly as written.
		/// </summary>
		protected override JObject DataPayload
		{
			get
			{
				JArray processingSetArray = new JArray();
				// The constructor starts both lists empty, which gives empty arrays. Setting
				// either list to null makes this getter throw.
				ProcessingSets.ForEach(ps =>
					 {
						 JObject processingSetJObj = new JObject();
						 processingSetJObj["Id"] = ps.Id.ToString();
						 processingSetJObj["FirstScanStartTimeUtc"] = ps.StartDateTime.ToString("o");
						 // An unfinished set leaves its end time at MinValue, and the key is then
						 // left out instead of sending that placeholder.
						 if (ps.EndProcessingTimeUtc > System.DateTime.MinValue)
						 {
							 processingSetJObj["EndProcessingTimeUtc"] = ps.EndProcessingTimeUtc.ToString("o");
						 }

						 processingSetJObj["IsAProtectionConfirmationProcessingSet"] = ps.IsAProtectionConfirmationProcessingSet;
						 processingSetJObj["ProcessingSetStatus"] = ps.ProcessingSetStatus.ToString();
						 processingSetJObj["ScanStatus"] = ps.ScanStatus.ToString();
						 processingSetJObj["NumberOfScannedFilesToProcess"] = ps.NumberOfScannedFilesToProcess;
						 processingSetJObj["NumberOfFailedFiles"] = ps.NumberOfFailedFiles;
						 processingSetJObj["NumberOfIssues"] = ps.NumberOfIssues;
						 processingSetArray.Add(processingSetJObj);
					 });
						

				JArray jobInfoArray = new JArray();
				JobInfos.ForEach(ji => 
					{
						JObject currentJObj = new JObject();
						currentJObj["JobId"] = ji.JobId.ToString();
						currentJObj["StartTimeUtc"] = ji.StartTimeUtc.ToString("o");
						currentJObj["JobStatus"] = ji.JobStatus.ToString();
						currentJObj["ServerTransferStatus"] = ji.ServerTransferStatus.ToString();
						currentJObj["JobType"] = ji.JobType.ToString();
						currentJObj["NumberOfFiles"] = ji.NumberOfFiles;
						currentJObj["NumberOfFailedFiles"] = ji.NumberOfFailedFiles;
						currentJObj["NumberOfSuccessfullFiles"] = ji.NumberOfSuccessfullFiles;
						currentJObj["IsAnAdministrativeRestoreJob"] = ji.IsAnAdministrativeRestoreJob;
						currentJObj["IsAnAdministrativeRestoreJobForAnotherDevice"] = ji.IsAnAdministrativeRestoreJobForAnotherDevice;
						jobInfoArray.Add(currentJObj);
					});

				return new JObject
				{
					{"type", MessageType.UPDATE_RECENT_ACTIVITY.ToString()},
					{
						"data", new JObject
						{
							{"processingSets",processingSetArray},
							{"jobInfos",jobInfoArray}
						}
					}
				};
			}
		}
		#endregion Public Properties

		#region Con(de)structors
		public RecentActivityMessage () : base(MessageType.UPDATE_RECENT_ACTIVITY)
        {
			ProcessingSets = new List<ProcessingSet>();
			JobInfos = new List<JobInfo>();

        }
		#endregion Con(de)structors
	}
}
