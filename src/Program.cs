/*
 * Runs a fixed sequence of checks against the git index and exits nonzero when one fails, printing
 * what to do about it. Each check after the branch check asks git, through Exec, for the staged
 * paths or diff results against HEAD. It then opens the file at each path relative to the current
 * directory. That is the working copy, not the staged blob. The checks run one at a time and stop
 * at the first failure, so a later check's report only appears once every earlier one passes. Any
 * exception from a check ends the run with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace PreCommit
{
   class Program
   {
      /// <summary>
      /// Returns 1 for the branch, conflict, summary and thumbnail failures, -1 for the diags
      /// failure, and 0 only when all five checks pass.
      /// </summary>
      static int Main(string[] args)
      {
         try
         {
            if(CommittingToMain())
               return 1;

            if(AnyConflictMarkers())
               return 1; // If there's any conflict markers, we're done

            if(AnySummaryToCollapse())
               return 1; // If there's any doc summary issues, we're done

            if(AnyFXWithThumbnails())
               return 1; // If there's any files with embedded thumbnails, we're done

            // This is the one failure with a code other than 1, so a caller can tell it apart from
            // the others.
            if(AnyFXWithDiags())
               return -1; // Oops - re-try

            return 0;
         }
         catch(Exception e)
         {
            // A check that cannot run, such as on a staged .fx file that is not a zip archive,
            // refuses the commit rather than letting it through unchecked.
            Console.WriteLine("***ABORT***: "+e.Message);
         }

         // Reached only through the catch, because every path through the try returns.
         return 1;
      }

      static bool CommittingToMain()
      {
         // Setting COMMIT_TO_MAIN to exactly "1" skips the block; any other value, or none, keeps
         // it on main.
         if(Environment.GetEnvironmentVariable("COMMIT_TO_MAIN") != "1" && CurrentBranch == "main")
         {
            Console.WriteLine("***ABORT***: Do not commit to the main branch.");
            Console.WriteLine();
            Console.WriteLine("Unstage your work from main using 'git restore --staged',");
            Console.WriteLine("create a new branch using 'git switch --create NewBranchName',");
            Console.WriteLine("and commit your work there.");
            return true;
         }
         else
            return false;
      }
      // On a detached HEAD git prints no branch name.
      static string CurrentBranch => Exec("git", "branch --show-current").Output.FirstOrDefault() ?? "";

      /// <summary>
      /// git diff-index --check exits nonzero when the staged changes against HEAD introduce
      /// problems it detects, and lists them.
      /// </summary>
      static bool AnyConflictMarkers()
      {
         (int ExitCode, string[] Output) results = Exec("git", "diff-index --check --cached HEAD");
         if(results.ExitCode != 0)
         {
            Console.WriteLine("***ABORT***: There are conflict markers in the code.");
            Console.WriteLine("Resolve these conflicts before committing:");
            Console.WriteLine();
            // Output holds stdout and stderr lines merged by Exec, so git's error text is echoed
            // as well.
            foreach(string line in results.Output)
               Console.WriteLine(line);
            return true;
         }
         else
            return false;
      }

      /// <summary>
      /// core.quotePath=false keeps non-ASCII paths unescaped, so the listed names can be opened as
      /// files.
      /// </summary>
      static bool AnyFXWithThumbnails()
      {
         (int ExitCode, string[] Output) results = Exec("git", "-c core.quotePath=false diff-index --cached HEAD --name-only");
         // The extension test is case-sensitive, so "a.FX" is not inspected; deleted paths are
         // listed too, but HasThumbnail returns false for them.
         List<string> badfiles = results.Output.Where(a => a.EndsWith(".fx") && HasThumbnail(a)).ToList();

         if(badfiles.Count > 0)
         {
            Console.WriteLine("***ABORT***: The following file(s) have embedded thumbnails.");
            Console.WriteLine("Remove them using 'flux.console RemoveThumbnail <filename>',");
            Console.WriteLine("then re-stage the updated files with 'git add' before committing:");
            foreach(string file in badfiles)
               Console.WriteLine("   "+file);
            return true;
         }
         else
            return false;
      }

      static bool AnyFXWithDiags()
      {
         (int ExitCode, string[] Output) results = Exec("git", "-c core.quotePath=false diff-index --cached HEAD --name-only");
         // Same staged-path listing as the thumbnail check, filtered through HasDiags instead.
         List<string> badfiles = results.Output.Where(a => a.EndsWith(".fx") && HasDiags(a)).ToList();

         if(badfiles.Count > 0)
         {
            Console.WriteLine("***ABORT***: The following file(s) have embedded diags.");
            Console.WriteLine("Remove them using 'flux.console RemoveDiags <filename>',");
            Console.WriteLine("then re-stage the updated files with 'git add' before committing:");
            foreach(string file in badfiles)
               Console.WriteLine("   "+file);
            return true;
         }
         else
            return false;
      }

      static bool AnySummaryToCollapse()
      {
         (int ExitCode, string[] Output) results = Exec("git", "-c core.quotePath=false diff-index --cached HEAD --name-only");
         // Only paths ending in ".cs" are scanned, with the same case-sensitive suffix test.
         List<string> badfiles = results.Output.Where(a => a.EndsWith(".cs") && HasSummaryToCollapse(a)).ToList();

         if(badfiles.Count > 0)
         {
            Console.WriteLine("***ABORT***: The following file(s) have multi-line <summary> nodes.");
            Console.WriteLine("Clean them up using 'flux.console SummaryClean <filename>',");
            Console.WriteLine("then re-stage the updated files with 'git add' before committing:");
            foreach(string file in badfiles)
               Console.WriteLine("   "+file);
            return true;
         }
         else
            return false;
      }

      /// <summary>
      /// Blocks until the process exits and returns its exit code with every non-null output line;
      /// throws IOException if Process.Start returns null.
      /// </summary>
      public static (int ExitCode, string[] Output) Exec(string exe, string args, string? workingdir = null)
      {
         List<string> output = new List<string>();

         ProcessStartInfo procInfo = new ProcessStartInfo();
         procInfo.CreateNoWindow = true;
         procInfo.UseShellExecute = false;
         procInfo.Arguments = args;
         // With no workingdir, git runs in this process's current directory, which is also where
         // the file checks resolve relative paths.
         procInfo.WorkingDirectory = workingdir ?? Directory.GetCurrentDirectory();
         procInfo.FileName = exe;
         procInfo.RedirectStandardError = true;
         procInfo.RedirectStandardOutput = true;

         Process? proc = Process.Start(procInfo);
         if(proc == null)
            throw new IOException("Unable to execute '"+exe+"'");
            
         // Both streams are read asynchronously into one list, so stdout and stderr lines can
         // interleave; the handlers run on separate threads, so adding to the list is locked.
         // Draining both keeps a full pipe from blocking the child process.
         proc.OutputDataReceived += (s,e) => AddOutput(e.Data);
         proc.ErrorDataReceived  += (s,e) => AddOutput(e.Data);

         void AddOutput(string? s)
         {
            if(s != null)
               lock(output)
                  output.Add(s);
         }

         proc.BeginOutputReadLine();
         proc.BeginErrorReadLine();
         // The parameterless WaitForExit also waits for the redirected async streams to finish, so
         // the list is complete before it is copied.
         proc.WaitForExit();

         int exitCode = proc.ExitCode;
         proc.Close();
         return (exitCode, output.ToArray());
      }

      /// <summary>
      /// Throws if the file is not a readable zip archive, and Main turns that into exit code 1.
      /// </summary>
      internal static bool HasThumbnail(string file)
      {
         if(!File.Exists(file))
            return false;
         
         using(FileStream fs = File.OpenRead(file))
         using(ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Read, false))
         {
            // Upper-casing makes the match case-insensitive, so "thumbnail" or "Thumbnail" count,
            // but only as a root entry: "x/thumbnail" does not.
            return archive.Entries.Any(a => a.FullName.ToUpper() == "THUMBNAIL");
         }
      }

      internal static bool HasDiags(string file)
      {
         if(!File.Exists(file))
            return false;
         
         using(FileStream fs = File.OpenRead(file))
         using(ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Read, false))
         {
            // Matches any entry under a top-level Diags folder with either separator; the prefix
            // test is case-sensitive, so "diags/" is not matched.
            return archive.Entries.Any(a => a.FullName.StartsWith("Diags/") || a.FullName.StartsWith("Diags\\"));
         }
      }


      internal static bool HasSummaryToCollapse(string file)
      {
          if(!File.Exists(file))
            return false;

          string[] lines = File.ReadAllLines(file);
          // Slides a three-line window; a file under three lines runs no iterations and returns
          // false.
          for(int i=0; i<lines.Length-2; i++)
          {
             string first = lines[i].Trim();
             string second = lines[i+1].Trim();
             string third = lines[i+2].Trim();
             // Matches only a summary with exactly one body line, e.g. "/// <summary>", "/// Adds
             // two.", "/// </summary>"; a two-line body or a single-line summary is not flagged.
             if(first == "/// <summary>" && second.StartsWith("///") && third == "/// </summary>")
                return true;
          }
          return false;
       }
   }
}
