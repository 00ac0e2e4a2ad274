/*
 * Windows Installer custom action that shows a message box, opens a logging scope from the
 * deferred action's data and returns Success so setup continues.
 */
using Microsoft.Deployment.WindowsInstaller;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;
using System.Management;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Windows.Forms;
using Ionic.Zip;

namespace Legacy
{
    public class CustomActions
    {
        [CustomAction]
        public static ActionResult MigrateLegacyConfig(Session session)
        {
            // The modal box holds the action until the user closes it.
            MessageBox.Show("Upgrade from older installer is  not implemented yet");
            // Disposal of the logging object happens as the return inside leaves the using block.
            using (var logging = new BranoVex.MethodLogging(session.CustomActionData["LOG"], "MigrateLegacyConfig"))
            {
                var sourcedir = session.CustomActionData["WORKINGDIR"];
                var pubdir = session.CustomActionData["WORKINGSHAREDDIR"];
                var svcdir = session.CustomActionData["WORKINGSERVICEDIR"];
                var olddir = session.CustomActionData["LEGACYWORKINGDIR"];

                return ActionResult.Success;
            }
        }
    }
}
