/*
 * Reports the locations that conflict with a category being validated, as full and partial lists
 * of strings. The constructor starts both lists empty, and JObject.FromObject turns an anonymous
 * object into a payload with type and data keys.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace ui.brain.Messages
{
	public class ValidateCategoryMessage : BaseBrainUIMessage
	{
		#region Public Properties
		public override bool SuppressIfPossible { get { return false; } }

		public List<string> FullConflictLocations { get; set; }
		public List<string> PartialConflictLocations { get; set; }
		protected override JObject DataPayload {
			get {
				JArray fullConflictLocationsJArray = new JArray();
				// A null list makes this getter throw, so callers should add to the lists rather
				// than replace them with null.
				FullConflictLocations.ForEach (fcl => fullConflictLocationsJArray.Add (fcl));

				JArray partialConflictLocationsJArray = new JArray();
				PartialConflictLocations.ForEach (pcl => partialConflictLocationsJArray.Add (pcl));

				return JObject.FromObject (
					new {
						type = MessageType.ToString(),
						data = new JObject {
							{"fullConflictLocations", fullConflictLocationsJArray},
							{"partialConflictLocations", partialConflictLocationsJArray},
						}
					});
			}
		}
		#endregion

		#region Con(de)structors
		public ValidateCategoryMessage():base(MessageType.VALIDATE_CATEGORY)
		{
			FullConflictLocations = new List<string> ();
			PartialConflictLocations = new List<string> ();
		}
		#endregion
	}
}
