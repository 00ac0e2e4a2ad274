// Stand-in for the maker's library Dalvabex.Client.Resources (not this product's code): texts by name, read from the
// strings file DalvabexStrings.txt shipped beside this assembly ("Name=Text" lines), and the localised context menus and
// notifications built from the protection service's notification definition (JSON).
using System;
using System.Collections.Generic;
using System.IO;
using Dalvabex.Client.Infrastructure.ProtectionService.Proxy;
using Dalvabex.Client.Infrastructure.Notifier;
using Newtonsoft.Json.Linq;

namespace Dalvabex.Client.Resources
{
	public enum StringNames
	{
		ActiveText,
		ActivatedText,
		NotReadyText,
		AREInit_CompletedByAnotherProcess,
		AtRestEncryption_InitError_Success,
		AtRestEncryption_InitError_PreviouslyFailed,
		NoDataProtectionUsersAvailable,
		Message_EncryptCurrentPasswordWasIncorrect,
		Message_EncryptPresentationUIGenerationError,
		Message_EncryptNuiInitializationFailed,
		Message_EncryptUnableToValidatePasswordQuestion,
		Message_EncryptSaveProblem,
		Message_EncryptUnmappedFailureReason,
		Catalog_Status_Sync,
		Catalog_Error_Internal,
		Catalog_Error_VaultFull,
		vault_error_fatal,
		MainStatus_Notifications_CatalogSync_Finalize,
		DalvabexUIUrl,
		DalvabexWebsiteUrl,
		ApplicationName_0,
		WebsiteLink_0,
		TermsOfServicesLink_0,
	}

	/// <summary>A context menu entry of the notification definition.</summary>
	public class LocalisedContextMenuItem
	{
		public string Text { get; set; }
		public string Url { get; set; }
	}

	public static class ResourceHelper
	{
		public const string StringsFileName = "DalvabexStrings.txt";

		private static readonly object _lock = new object();
		private static Dictionary<string, string> _strings;

		/// <summary>The text of <paramref name="name"/> in the strings file; the name itself when the file lacks it.</summary>
		public static string GetResourceString(StringNames name)
		{
			string text;
			return Strings.TryGetValue(name.ToString(), out text) ? text : name.ToString();
		}

		private static Dictionary<string, string> Strings
		{
			get
			{
				lock (_lock)
				{
					if (_strings == null)
					{
						var strings = new Dictionary<string, string>();
						string path = Path.Combine(Path.GetDirectoryName(typeof(ResourceHelper).Assembly.Location), StringsFileName);
						if (File.Exists(path))
						{
							foreach (string line in File.ReadAllLines(path))
							{
								int separator = line.IndexOf('=');
								if (separator > 0 && !line.StartsWith("#"))
								{
									strings[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
								}
							}
						}
						_strings = strings;
					}
					return _strings;
				}
			}
		}

		/// <summary>
		/// Reads the notification definition, {"contextMenuItems": [{"text", "url"}], "notifications": [{"notificationType",
		/// "message", "url", "displayInClient"}]}; "{deviceId}" in a text or URL becomes the device id.
		/// </summary>
		public static void GetLocalisedContextMenusAndNotifications(string notificationDefinition, Guid deviceId,
			UserNotificationEventType userNotificationEvents, bool forTray,
			out List<LocalisedContextMenuItem> contextMenuItems, out List<LocalisedNotificationMessage> notificationMessages)
		{
			contextMenuItems = new List<LocalisedContextMenuItem>();
			notificationMessages = new List<LocalisedNotificationMessage>();
			if (string.IsNullOrEmpty(notificationDefinition))
			{
				return;
			}
			JObject definition = JObject.Parse(notificationDefinition);
			string id = deviceId.ToString();
			if (definition["contextMenuItems"] is JArray items)
			{
				foreach (JToken item in items)
				{
					contextMenuItems.Add(new LocalisedContextMenuItem
					{
						Text = Replace((string)item["text"], id),
						Url = Replace((string)item["url"], id),
					});
				}
			}
			if (definition["notifications"] is JArray notifications)
			{
				foreach (JToken notification in notifications)
				{
					notificationMessages.Add(new LocalisedNotificationMessage
					{
						NotificationType = (NotificationType)Enum.Parse(typeof(NotificationType), (string)notification["notificationType"], true),
						Message = Replace((string)notification["message"], id),
						Url = Replace((string)notification["url"], id),
						DisplayInClient = (bool?)notification["displayInClient"] ?? true,
					});
				}
			}
		}

		private static string Replace(string text, string deviceId)
		{
			return text == null ? null : text.Replace("{deviceId}", deviceId);
		}
	}
}
