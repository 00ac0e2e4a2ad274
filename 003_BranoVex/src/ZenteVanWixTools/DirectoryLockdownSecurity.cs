/*
 * Adds access rules to a directory so that they flow down to its subfolders and files, and strips
 * inherited rules from a directory. Each public method reads the directory's current security,
 * edits it in memory, and writes it back with SetAccessControl. Logging goes through a
 * MethodLogging scope opened for each call. When adding a rule throws InvalidOperationException,
 * AddDirectorySecurity reads the security again, has CanonicalizeDacl reorder the DACL entries in
 * memory, and then adds the rule a second time. CanonicalizeDacl changes only the in-memory
 * object, so writing the result back is left to its caller.
 */
using Dalvabex.Common.Infrastructure.InstallationTracking;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace BranoVex
{
    /// <summary>
    /// Holds no state; every member is static and works only on what it is passed.
    /// </summary>
    internal class DirectoryLockdownSecurity
    {
        /// <summary>
        /// Returns true once the rule is written. Returns false when both attempts throw, or when
        /// the DACL cannot be reordered; exceptions are logged and never rethrown. The inheritance
        /// flags, with PropagationFlags.None, make the rule apply to the directory, its
        /// subdirectories and its files.
        /// </summary>
        public static bool AddDirectorySecurity(
            string strLogFile,
            string DirectoryName,
            string Account,
            FileSystemRights Rights,
            AccessControlType ControlType)
        {
            using (MethodLogging mLog = new MethodLogging(strLogFile, nameof(AddDirectorySecurity)))
            {
                try
                {
                    // Create a new DirectoryInfo object.
                    DirectoryInfo dInfo = new DirectoryInfo(DirectoryName);

                    // Get a DirectorySecurity object that represents the 
                    // current security settings.
                    DirectorySecurity dSecurity = dInfo.GetAccessControl();

                    // Add the FileSystemAccessRule to the security settings. 
                    dSecurity.AddAccessRule(
                        new FileSystemAccessRule(
                            Account,
                            Rights,
                            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                            PropagationFlags.None,
                            ControlType));

                    // Set the new access settings.
                    dInfo.SetAccessControl(dSecurity);
                }
                catch (InvalidOperationException ex)
                {
                    // An InvalidOperationException is treated as a DACL whose entries are out of
                    // order. The security is read afresh, so the retry starts from a new read
                    // rather than from the object that failed.
                    mLog.Log($"Invalid Operation Exception generated setting ACL rules on the directory {DirectoryName}", ex);
                    // Try to correct if possible because it's likely an issue with an invalid canonical rule.
                    try
                    {
                        // Create a new DirectoryInfo object.
                        DirectoryInfo dInfo = new DirectoryInfo(DirectoryName);

                        // Get a DirectorySecurity object that represents the 
                        // current security settings.
                        DirectorySecurity dSecurity = dInfo.GetAccessControl();

                        // Canonicalize the Dacl
                        if (!CanonicalizeDacl(mLog, dSecurity))
                        {
                            // Reordering would drop entries, so nothing is written and the
                            // directory keeps its current rules.
                            return false;
                        }

                        // Add the FileSystemAccessRule to the security settings. 
                        dSecurity.AddAccessRule(
                            new FileSystemAccessRule(
                                Account,
                                Rights,
                                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                PropagationFlags.None,
                                ControlType));

                        // Set the new access settings.
                        dInfo.SetAccessControl(dSecurity);
                    }
                    catch (Exception exc)
                    {
                        // The retry failed too, so the directory is left as it was before the
                        // call.
                        mLog.Log("We tried fixing the canonicalization error, but it didn't work.", exc, null, true);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    mLog.Log($"Setting ACL rules generated an exception on the directory {DirectoryName}", ex, null, true);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Turns on protection, and because the second argument is false, inherited entries are
        /// dropped rather than copied as explicit ones. Only the directory's own explicit rules
        /// remain. There is no catch here, so a missing path or a denied write reaches the caller.
        /// </summary>
        public static void RemoveDirectoryInheritance(string strLogFile, string DirectoryName)
        {
            using (MethodLogging mLog = new MethodLogging(strLogFile, nameof(RemoveDirectoryInheritance)))
            {
                // Create a new DirectoryInfo object.
                DirectoryInfo dInfo = new DirectoryInfo(DirectoryName);

                // Get a DirectorySecurity object that represents the 
                // current security settings.
                DirectorySecurity dSecurity = dInfo.GetAccessControl();

                // Remove inheritance on this directory
                dSecurity.SetAccessRuleProtection(true, false);

                // Set the new access settings.
                dInfo.SetAccessControl(dSecurity);
            }
        }

        /// <summary>
        /// Returns true when the rules are already canonical or were reordered. Returns false when
        /// the rebuilt list would hold fewer entries than the original. A null argument throws
        /// instead of returning.
        /// </summary>
        private static bool CanonicalizeDacl(MethodLogging mLog, NativeObjectSecurity objectSecurity)
        {
            if (objectSecurity == null)
            {
                throw new ArgumentNullException(nameof(objectSecurity));
            }

            mLog.Log($"Canonical rules for the directory are: {objectSecurity.AreAccessRulesCanonical}");

            // A DACL that is already canonical is left untouched, and nothing is rebuilt.
            if (objectSecurity.AreAccessRulesCanonical == true)
            {
                return true;
            }

            // Only the Access section is round-tripped through SDDL. A RawSecurityDescriptor lets
            // the entries be read and replaced in any order.
            RawSecurityDescriptor descriptor = new RawSecurityDescriptor(objectSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access));

            // Divide the DACL into 4 sections:
            //  1) Object-inherited denied ACEs
            //  2) explicitly denied ACEs
            //  3) Object-inherited allowed ACEs
            //  4) explicitly allowed ACEs

            List<CommonAce> objectInheritedDenied = new List<CommonAce>();
            List<CommonAce> explicitDenied = new List<CommonAce>();
            List<CommonAce> inherited = new List<CommonAce>();
            List<CommonAce> objectInheritedAllowed = new List<CommonAce>();
            List<CommonAce> explicitAllowed = new List<CommonAce>();

            foreach (CommonAce ace in descriptor.DiscretionaryAcl)
            {
                // Inherited entries are kept apart and placed last, in the order they were found,
                // whatever their type.
                if ((ace.AceFlags & AceFlags.Inherited) == AceFlags.Inherited)
                {
                    // The default windows implementation groups all inherited ACEs together regardless 
                    // of if they are added within the canonical ACE group
                    inherited.Add(ace);
                    continue;
                }

                // Explicit entries go into the lists as mapped below. Any other AceType is logged
                // and placed in no list, which the count check further down detects.
                switch (ace.AceType)
                {
                    case AceType.AccessAllowed:
                        explicitAllowed.Add(ace);
                        break;
                    case AceType.AccessDenied:
                        objectInheritedDenied.Add(ace);
                        break;
                    case AceType.AccessAllowedObject:
                        objectInheritedAllowed.Add(ace);
                        break;
                    case AceType.AccessDeniedObject:
                        explicitDenied.Add(ace);
                        break;
                    default:
                        mLog.Log($"An unknown AceType was detected: {(byte)ace.AceType}");
                        break;
                }
            }

            // aceIndex is both the insert position and the running count, so each group is
            // appended after the one before it.
            int aceIndex = 0;
            RawAcl newAcl = new RawAcl(descriptor.DiscretionaryAcl.Revision, descriptor.DiscretionaryAcl.Count);

            foreach (CommonAce ace in objectInheritedDenied)
            {
                newAcl.InsertAce(aceIndex++, ace);
            }

            foreach (CommonAce ace in explicitDenied)
            {
                newAcl.InsertAce(aceIndex++, ace);
            }

            foreach (CommonAce ace in explicitAllowed)
            {
                newAcl.InsertAce(aceIndex++, ace);
            }

            foreach (CommonAce ace in objectInheritedAllowed)
            {
                newAcl.InsertAce(aceIndex++, ace);
            }

            foreach (CommonAce ace in inherited)
            {
                newAcl.InsertAce(aceIndex++, ace);
            }

            // For example, a five-entry DACL with one entry of an unknown type inserts only four,
            // and 4 ≠ 5, so the method refuses rather than write a list with a rule missing.
            if (aceIndex != descriptor.DiscretionaryAcl.Count)
            {
                mLog.Log("The DACL cannot be canonicalized since it would potentially result in a loss of information", null, null, true);
                return false;
            }

            descriptor.DiscretionaryAcl = newAcl;
            // This writes only into objectSecurity in memory. AddDirectorySecurity adds its rule
            // afterwards and then calls SetAccessControl to persist both changes.
            objectSecurity.SetSecurityDescriptorSddlForm(descriptor.GetSddlForm(AccessControlSections.Access), AccessControlSections.Access);

            return true;
        }
    }
}
