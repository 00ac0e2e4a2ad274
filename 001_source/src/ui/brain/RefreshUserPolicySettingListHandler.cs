/*
 * Callback shape for a policy list refresh: an updated flag, the list, and an opaque user state
 * object.
 */
using Dalvabex.API;

namespace ui.brain
{
    public delegate void RefreshUserPolicySettingListHandler(bool updated, UserPolicySettingList userPolicySettingsList, object userState);
}
