/*
 * Installer steps for the voice component: enabling the QWAVE Windows feature through DISM, and a
 * two-phase preserve-and-restore of profile folders around an upgrade. The move step relocates
 * every top-level subfolder of the voice path into a sibling folder named by appending "B46" to
 * that path. The restore step later copies files from profile-named subfolders there into Users
 * under the voice path. Move must run before restore, and both log each action through
 * helpers.Log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace dalviLia
{
    class Voice
    {
        internal static void InstallQWave(iswihelp_installer installer)
        {
            // Enables the feature on the running system with all parent features, quietly and
            // without restarting.
            string args = "/online /Quiet /NoRestart /Enable-Feature /all /FeatureName:QWAVE ";

            helpers.Log(installer, "dism.exe " + args);
            // Start can return null, so the wait is guarded; the DISM exit code is not checked.
            using (System.Diagnostics.Process WaitProcess = System.Diagnostics.Process.Start("dism.exe", args))
            {
                if (WaitProcess != null)
                    WaitProcess.WaitForExit();
            }
        }


        internal static void MoveVoicetreeBeforeUpgrade6(iswihelp_installer installer, string sVoicePath)
        {
            // Trailing backslashes are trimmed so that "C:\Voice\" becomes "C:\Voice" and the
            // backup becomes the sibling "C:\VoiceB46" rather than a folder inside the tree being
            // moved.
            while (sVoicePath.EndsWith(@"\"))
                sVoicePath = sVoicePath.Remove(sVoicePath.Length - 1);
            helpers.Log(installer, "MoveVoicetreeBeforeUpgrade6(" + sVoicePath + ")");

            if (!System.IO.Directory.Exists(sVoicePath))
            {
                helpers.Log(installer, "MoveVoicetreeBeforeUpgrade6: voicepath does not exist");
                return;
            }
            helpers.Log(installer, "MoveVoicetreeBeforeUpgrade6: create b46 directory");
            Directory.CreateDirectory(sVoicePath + "B46");
            // Only top-level folders move; loose files directly in the voice path stay where they
            // are.
            foreach (string profil in Directory.GetDirectories(sVoicePath, "*.*", System.IO.SearchOption.TopDirectoryOnly))
            {
                DirectoryInfo diP = new DirectoryInfo(profil);
                helpers.Log(installer, "MoveVoicetreeBeforeUpgrade6: move '" + profil + "' to voicepath b46/" + diP.Name);
                // Directory.Move throws if the target already exists, for example when a B46 copy
                // from an earlier run remains.
                Directory.Move(profil, Path.Combine(sVoicePath + "B46", diP.Name));
            }
        }

        internal static void RestoreVoiceUserAfterUpgrade6(iswihelp_installer installer, string sVoicePath)
        {
            while (sVoicePath.EndsWith(@"\"))
                sVoicePath = sVoicePath.Remove(sVoicePath.Length - 1);
            helpers.Log(installer, "RestoreVoiceUserAfterUpgrade6(" + sVoicePath + ")");

            if (!System.IO.Directory.Exists(sVoicePath))
            {
                helpers.Log(installer, "RestoreVoiceUserAfterUpgrade6: voicepath does not exist");
                return;
            }

            // Without an earlier move step, there is nothing to restore.
            if (!System.IO.Directory.Exists(sVoicePath + "B46"))
            {
                helpers.Log(installer, "RestoreVoiceUserAfterUpgrade6: voicepath b46 does not exist");
                return;
            }

            helpers.Log(installer, "RestoreVoiceUserAfterUpgrade6: create dir 'users'");
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(sVoicePath, "Users"));

            string[] directories = System.IO.Directory.GetDirectories(sVoicePath + "B46", "*.*", System.IO.SearchOption.TopDirectoryOnly);

            // Matches names starting with '+' or a digit, such as "+4912345" or "0815"; a folder
            // like "Temp" is skipped.
            Regex regEx = new Regex("^[\\+\\d].*");

            foreach (string profile in directories)
            {
                DirectoryInfo diProfile = new DirectoryInfo(profile);
                if (regEx.IsMatch(diProfile.Name))
                {
                    helpers.Log(installer, "RestoreVoiceUserAfterUpgrade6: create users dir'" + diProfile.Name + "'");
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(sVoicePath, "Users", diProfile.Name));

                    helpers.Log(installer, "RestoreVoiceUserAfterUpgrade6: copy users '" + profile + "' profile to voicepath/users/" + diProfile.Name);
                    //Copy all the files without overwriting existing ones
                    foreach (string sourceFile in System.IO.Directory.GetFiles(profile, "*.*", System.IO.SearchOption.TopDirectoryOnly))
                    {
                        FileInfo fileInfo = new FileInfo(sourceFile);
                        // Only top-level files of each profile are copied; nested subfolders are
                        // not.
                        string target = System.IO.Path.Combine(sVoicePath, "Users", diProfile.Name, fileInfo.Name);
                        if (File.Exists(target))
                            continue;
                        File.Copy(sourceFile, target, false);
                    }
                }
                else
                {
                    // Non-matching folders are left in the B46 backup, which is never deleted
                    // here.
                    helpers.Log(installer, "RestoreVoiceUserAfterUpgrade6: directory '" + profile + "' is not an users profile");
                }
            }



        }



    }
}
