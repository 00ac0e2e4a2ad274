/*
 * Extension getters read a typed value from a JObject field and return the caller's default when
 * the field is missing or JSON null. The converters turn a CatalogLocation and a breadcrumb pair
 * into JObjects for the message payloads, and they build a CatalogLocation back from JSON through
 * those same getters. The reverse direction reads only the number, parent, type, name, removal
 * time and full path, so the other fields come back as zero or DateTime.MinValue.
 */
using Dalvabex.API;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ui.brain.Helpers
{
    public static class JsonParser
    {
        #region Json Payload Getters

        public static bool GetBoolean(this JObject data, string field, bool defaultValue)
        {
            bool result = defaultValue;
            
            JToken jtoken = data[field];
            if (jtoken != null && jtoken.Type != JTokenType.Null)
            {
                // Only a missing or null field falls back to the default. A value that cannot be
                // converted, such as the string "maybe", throws.
                result = Convert.ToBoolean(jtoken);
            }
            return result;
        }

        public static DateTime GetDateTime(this JObject data, string field, DateTime defaultValue)
        {
            DateTime result = defaultValue;

            JToken jtoken = data[field];
            if (jtoken != null && jtoken.Type != JTokenType.Null)
            {
                // A token that is already a Date is converted directly. Anything else is parsed
                // from its text, and unparseable text keeps the default rather than throwing.
                if (jtoken.Type == JTokenType.Date)
                {
                    result = jtoken.ToObject<DateTime>();
                }
                else
                {
                    DateTime dateTime;
                    if (DateTime.TryParse(jtoken.ToString(), out dateTime))
                    {
                        result = dateTime;
                    }
                }
            }
            return result;
        }

        public static int GetInt(this JObject data, string field, int defaultValue)
        {
            int result = defaultValue;

            JToken jtoken = data[field];
            if (jtoken != null && jtoken.Type != JTokenType.Null)
            {
                // Non-numeric or out-of-range values throw instead of returning the default.
                result = Convert.ToInt32(jtoken);
            }
            return result;
        }

        public static string GetString(this JObject data, string field, string defaultValue)
        {
            string result = defaultValue;

            JToken jtoken = data[field];
            if (jtoken != null && jtoken.Type != JTokenType.Null)
            {
                // For a JSON string this is the bare text without quotes. For an object or array
                // it is that token's JSON text.
                result = jtoken.ToString();
            }
            return result;
        }

        public static object GetEnum(this JObject data, string field, Enum defaultValue)
        {
            object result = defaultValue;

            JToken jtoken = data[field];
            if (jtoken != null && jtoken.Type != JTokenType.Null)
            {
                // The runtime type of defaultValue chooses the enum, so a present field with a
                // null default throws. Enum.Parse is case-sensitive and also accepts a numeric
                // string, and the caller must cast the boxed result.
                result = Enum.Parse(defaultValue.GetType(), jtoken.ToString());
            }
            return result;
        }

        /// <summary>
        /// defaultValue only supplies the enum type and is never returned. A missing field or a
        /// non-array field yields an empty list, while any element that fails to parse throws.
        /// </summary>
        public static List<T> GetEnumArray<T>(this JObject data, string field, T defaultValue)
        {
            List<T> result = new List<T>();
            
            JToken jtoken = data[field];
            if (jtoken != null && jtoken.Type != JTokenType.Null && jtoken.Type == JTokenType.Array)
            {
                JArray jray = (JArray)jtoken;
                foreach (JToken idInJson in jray.Children())
                {
                    result.Add((T)Enum.Parse(defaultValue.GetType(), idInJson.ToString()));
                }
            }
            
            return result;
        }

        #endregion

        #region Json Formatters

        public static List<CatalogLocation> GetCatalogLocations(JObject jObject, string field)
        {
            List<CatalogLocation> catalogLocations = new List<CatalogLocation>();
            JToken jtoken = jObject[field];
            if (jtoken != null && jtoken.Type != JTokenType.Null)
            {
                // A field that is not an array throws on the cast. Elements that are not objects
                // become null through "as" and are then dropped, so [{...}, 5, {...}] yields two
                // locations.
                catalogLocations = ((JArray)jtoken).Select(j =>
                {
                    return GetCatalogLocation(j as JObject);
                }).Where(jo => jo != null).ToList();
            }
            return catalogLocations;
        }

        /// <summary>
        /// Times use the round-trip "o" format and the location type is sent as its name. This is
        /// the same name GetEnum parses when reading.
        /// </summary>
        public static JObject GetCatalogLocation(CatalogLocation catalogLocation)
        {
            if (catalogLocation == null) return null;
            return new JObject
            {
                {"attemptNumber", catalogLocation.AttemptNumber},
                {"fileLastModifiedTime",catalogLocation.FileLastModifiedTimeUtc.ToString("o")},
                {"fileSize",catalogLocation.FileSize},
                {"lastBackupTime",catalogLocation.LastBackupTimeUtc.ToString("o")},
                {"locationNumber",catalogLocation.LocationNumber},
                {"locationType",catalogLocation.LocationType.ToString() },
                {"name",catalogLocation.Name },
                {"parentLocationNumber",catalogLocation.ParentLocationNumber },
                {"removalTimeUTC",catalogLocation.RemovalTimeUTC.ToString("o")},
                {"fullPath",catalogLocation.FullPath}
            };
        }

        /// <summary>
        /// The pair's Key becomes folderNumber and its Value becomes folderName.
        /// </summary>
        public static JObject GetCatalogLocationBreadcrumb(KeyValuePair<int, string> catalogLocationBreadcrumb)
        {
            return new JObject {
                {"folderNumber", catalogLocationBreadcrumb.Key},
                {"folderName", catalogLocationBreadcrumb.Value}
            };
        }

        public static CatalogLocation GetCatalogLocation(JObject jObject)
        {
            if (jObject == null) return null;

            // Missing numbers become -1, a missing type becomes ScanFileWindowsFile, and missing
            // text becomes empty. Size, the file times, the flags and the attempt number are
            // always 0, and the last backup time is always MinValue.
            return new CatalogLocation(GetInt(jObject, "locationNumber", -1),
                 GetInt(jObject, "parentLocationNumber", -1),
                                (LocationType)GetEnum(jObject, "locationType", LocationType.ScanFileWindowsFile),
                                GetString(jObject, "name", String.Empty),
                                0 /*fileSize*/,
                                0 /*fileAccessTimeSeconds*/,
                                0 /*fileModifyTimeSeconds*/,
                                0 /*fileChangeTimeSeconds*/,
                                0 /*processingFlags*/,
                                0 /*attemptNumber*/,
                                DateTime.MinValue /*lastBackupTimeUTC*/,
                                GetDateTime(jObject, "removalTimeUTC", DateTime.MinValue),
                                GetString(jObject, "fullPath", String.Empty)
                 );
        }

        #endregion
    }
}
