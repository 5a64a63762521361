/*
 * Merges generic templates into an HMI template store at fixed paths under D:\HMI. Main first
 * deletes any Templates subdirectory whose name parses as a negative number, then moves each
 * directory under NEWTEMPL into Templates, and removes NEWTEMPL only if every move succeeded. It
 * then rebuilds Tmplstruct.dat with the merge list's lines first, followed by the old file's lines
 * minus those starting with "Generic Templates\", after copying the old file to Tmplstruct.prev.
 * Failures go through ErrorMessage, which waits for a key press before the run continues.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace TemplateMerge
{
    class TemplateMerge
    {
        static void Main(string[] args)
        {
            string GenericTemplateMergeListFile = "D:\\HMI\\GenericTemplates.txt"; //File containing all templates to be merged/imported
            string Tmplstruct_Prev = "D:\\HMI\\Tmplstruct.prev"; //File for backup of old Tmplstruct.dat file
            string GenericTemplatesSourceDirectory = "D:\\HMI\\NEWTEMPL"; //Directory where the generic/new template directories are (incl subdirs)
            // Without the merge list there is nothing to write, so the run stops before any
            // directory is touched.
            if (!File.Exists(GenericTemplateMergeListFile))
            {
                ErrorMessage("No Generic templates seems to be included in this release!");
                return;
            }
            string Tmplstruct_Dat = "D:\\HMI\\Tmplstruct.dat";
            string DestinationDirectory = "D:\\HMI\\Templates";

            Console.WriteLine("Checking Templates directory");
            if (!Directory.Exists(DestinationDirectory))
            {
                Directory.CreateDirectory(DestinationDirectory);
            }
            string[] SubDirs = Directory.GetDirectories(DestinationDirectory);
            foreach (string dir in SubDirs)
            {
                Console.Write(".");
                string[] tmp = dir.Split(Path.DirectorySeparatorChar);
                // The last path segment is the directory's own name, so "D:\HMI\Templates\-3"
                // yields "-3".
                string tmpDir = tmp[tmp.Length - 1];
                try
                {
                    // Non-numeric or out-of-range names make Convert.ToInt64 throw, and the empty
                    // catch keeps those directories. For example, "-3" becomes -3 and is deleted,
                    // while "42" and "Pumps" are kept.
                    long tmpLng = Convert.ToInt64(tmpDir);
                    if (tmpLng < 0)
                    {
                        DeleteDirectoryTree(Path.Combine(DestinationDirectory, tmpDir));
                    }
                }
                catch (Exception) //No error if failing
                {
                }
            }
            Console.WriteLine();
            Console.WriteLine("Importing generic templates");
            bool movedAll = true;
            SubDirs = Directory.Exists(GenericTemplatesSourceDirectory) ? Directory.GetDirectories(GenericTemplatesSourceDirectory) : new string[0]; //Gone after an earlier run
            foreach (string dir in SubDirs)
            {
                string[] tmp = dir.Split(Path.DirectorySeparatorChar);
                string tmpDir = tmp[tmp.Length - 1];
                Console.WriteLine("Moving: " + Path.Combine(GenericTemplatesSourceDirectory, tmpDir) + " to: " + Path.Combine(DestinationDirectory, tmpDir));
                try
                {
                    // If a directory with that name already exists in Templates, the move fails
                    // and the source directory stays in NEWTEMPL.
                    Directory.Move(Path.Combine(GenericTemplatesSourceDirectory, tmpDir), Path.Combine(DestinationDirectory, tmpDir)); //Move/rename the files
                }
                catch (Exception ex)
                {
                    ErrorMessage("Failed to move!", ex.ToString());
                    movedAll = false;
                }
            }
            if (movedAll && Directory.Exists(GenericTemplatesSourceDirectory)) //Keep the templates that failed to move
            {
                DeleteDirectoryTree(GenericTemplatesSourceDirectory);
            }

            //Make new merged Tmplstruct.dat file
            List<string> lsNewTmplstruct = new List<string>(File.ReadAllLines(GenericTemplateMergeListFile));
            // The merge list's lines come first, so the generic entries lead the new file.
            if (File.Exists(Tmplstruct_Dat))
            {
                try
                {
                    // Passing true overwrites the backup from an earlier run. A failed backup is
                    // reported but does not stop the merge.
                    File.Copy(Tmplstruct_Dat, Tmplstruct_Prev, true);
                }
                catch (Exception ex)
                {
                    ErrorMessage("Failed to make a backup of previous Tmplstruct.dat", ex.ToString());
                }
                string[] AllLines = File.ReadAllLines(Tmplstruct_Dat);
                foreach (string line in AllLines)
                {
                    // The length test comes first so that Substring cannot throw on short lines,
                    // and the comparison ignores case. For example, "generic templates\Pump" is
                    // dropped while "Other\Pump" is kept, because the merge list supplies the
                    // generic entries.
                    if (!(line.Length >= ("Generic Templates\\").Length && line.Substring(0, ("Generic Templates\\").Length).ToUpper().Equals("Generic Templates\\".ToUpper())))
                    {
                        lsNewTmplstruct.Add(line);
                    }
                }
            }
            try
            {
                // ASCII encoding writes any non-ASCII character as '?'.
                File.WriteAllLines(Tmplstruct_Dat, lsNewTmplstruct.ToArray(), System.Text.Encoding.ASCII);
            }
            catch (Exception ex)
            {
                ErrorMessage("Error during creation of a new Tmplstruct.dat file", ex.ToString());
            }
        }

        /// <summary>
        /// Deletes the directory and everything under it. Errors are reported and not rethrown, so
        /// Main carries on after a failed delete.
        /// </summary>
        private static void DeleteDirectoryTree(string path)
        {
            try
            {
                Directory.Delete(path, true); // recursive delete tree of directories
            }
            catch (Exception ex)
            {
                ErrorMessage("Failed to delete directory: " + path, ex.ToString());
            }
        }

        /// <summary>
        /// The optional second text, such as an exception's details, is printed only when given.
        /// </summary>
        private static void ErrorMessage(string msg, string msg2 = null)
        {
            Console.WriteLine(msg);
            if (msg2 != null)
            {
                Console.WriteLine(msg2);
            }
            Console.WriteLine();
            Console.WriteLine("Press any key to continue:");
            Console.ReadKey();
            Console.WriteLine();
        }
    }
}
