using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace PreCommit.Tests
{
   // Each test makes a repository with a first commit, installs the built PreCommit as its
   // pre-commit hook, stages files and runs 'git commit' for real.
   public class HookTests : IDisposable
   {
      readonly string repo = Directory.CreateTempSubdirectory("precommit").FullName;
      readonly string hook;

      public HookTests()
      {
         Git("init -b main");
         Write("README", "first\n");
         Git("add README");
         Git("commit -m first");

         // Installed as the README does it.
         hook = Path.Combine(repo, ".git", "hooks", "pre-commit");
         File.WriteAllText(hook, "#!/bin/sh\nexec dotnet \""+typeof(Program).Assembly.Location+"\"\n");
         Program.Exec("chmod", "+x "+hook);
      }

      public void Dispose()
      {
         Directory.Delete(repo, true);
      }

      // The identity is given on the command line, since the machine may have none. Variables
      // such as COMMIT_TO_MAIN=1 go before git, through env.
      (int ExitCode, string Output) Git(string args, string variables = "")
      {
         (int code, string[] output) = Program.Exec("env", variables+" git -c user.name=Test -c user.email=test@example.com "+args, repo);
         return (code, string.Join("\n", output));
      }

      (int ExitCode, string Output) Commit(string variables = "")
      {
         Git("add --all");
         return Git("commit -m change", variables);
      }

      // Commits, asserts that the hook refused, and returns what was printed.
      string Refused()
      {
         (int code, string output) = Commit();
         Assert.Equal(1, code);
         return output;
      }

      void Write(string file, string text)
      {
         File.WriteAllText(Path.Combine(repo, file), text);
      }

      // An .fx file is a zip archive; the named entry is added empty.
      void WriteFX(string file, string entry)
      {
         using(ZipArchive archive = ZipFile.Open(Path.Combine(repo, file), ZipArchiveMode.Create))
            archive.CreateEntry(entry);
      }

      const string ThreeLineSummary = "/// <summary>\n/// Does a thing.\n/// </summary>\nclass A {}\n";

      [Fact]
      public void CommitOnMainIsRefusedUnlessAllowed()
      {
         Write("a.txt", "a\n");
         string output = Refused();
         Assert.Contains("Do not commit to the main branch", output);

         Assert.Equal(0, Commit("COMMIT_TO_MAIN=1").ExitCode);
      }

      [Fact]
      public void ConflictMarkersAreRefusedAndListed()
      {
         Git("switch --create work");
         Write("a.txt", "<<<<<<< HEAD\nmine\n=======\ntheirs\n>>>>>>> other\n");
         string output = Refused();
         Assert.Contains("There are conflict markers", output);
         Assert.Contains("a.txt:1: leftover conflict marker", output);
      }

      [Fact]
      public void ThreeLineSummaryIsRefused()
      {
         Git("switch --create work");
         Write("A.cs", ThreeLineSummary);
         string output = Refused();
         Assert.Contains("multi-line <summary> nodes", output);
         Assert.Contains("   A.cs", output);

         // A name with non-ASCII letters is checked too, and so is a detached HEAD, which has no
         // branch name.
         File.Delete(Path.Combine(repo, "A.cs"));
         Write("Ä.cs", ThreeLineSummary);
         Git("switch --detach");
         Assert.Contains("   Ä.cs", Refused());
      }

      [Fact]
      public void ThumbnailIsRefused()
      {
         Git("switch --create work");
         WriteFX("a.fx", "THUMBNAIL");
         string output = Refused();
         Assert.Contains("embedded thumbnails", output);
         Assert.Contains("   a.fx", output);

         // An .fx file that is not a zip archive cannot be checked, so it is refused too.
         Write("a.fx", "not a zip");
         Assert.Contains("***ABORT***", Refused());
      }

      [Fact]
      public void DiagsAreRefusedWithMinusOne()
      {
         Git("switch --create work");
         WriteFX("a.fx", "Diags/log.txt");
         Refused();

         // git reports any refusal as 1; the hook's own exit code is -1, seen as 255.
         (int code, string[] output) = Program.Exec(hook, "", repo);
         Assert.Equal(255, code);
         Assert.Contains("***ABORT***: The following file(s) have embedded diags.", output);
         Assert.Contains("   a.fx", output);
      }

      [Fact]
      public void CleanCommitGoesThrough()
      {
         Git("switch --create work");
         Write("A.cs", "/// <summary>Does a thing.</summary>\nclass A {}\n");
         WriteFX("a.fx", "Data/content.xml");
         File.Delete(Path.Combine(repo, "README"));
         Assert.Equal(0, Commit().ExitCode);
      }

      [Fact]
      public void OnlyTheFirstFailingCheckReports()
      {
         Git("switch --create work");
         Write("A.cs", ThreeLineSummary);
         WriteFX("a.fx", "THUMBNAIL");
         string output = Refused();
         Assert.Contains("multi-line <summary> nodes", output);
         Assert.DoesNotContain("embedded thumbnails", output);
      }

      [Fact]
      public void SummaryMatchesOnlyAnExactThreeLineBlock()
      {
         Write("Long.cs", "/// <summary>\n/// One.\n/// Two.\n/// </summary>\n");
         Write("Short.cs", "/// <summary>\n/// </summary>\n");
         Assert.False(Program.HasSummaryToCollapse(Path.Combine(repo, "Long.cs")));
         Assert.False(Program.HasSummaryToCollapse(Path.Combine(repo, "Short.cs")));
      }

      [Fact]
      public void ArchiveEntryRules()
      {
         WriteFX("lower.fx", "thumbnail");
         WriteFX("nested.fx", "Sub/THUMBNAIL");
         WriteFX("windows.fx", "Diags\\log.txt");
         Assert.True(Program.HasThumbnail(Path.Combine(repo, "lower.fx")));
         Assert.False(Program.HasThumbnail(Path.Combine(repo, "nested.fx")));
         Assert.True(Program.HasDiags(Path.Combine(repo, "windows.fx")));
      }

      [Fact]
      public void FileNotOnDiskIsFlaggedByNone()
      {
         string missing = Path.Combine(repo, "missing");
         Assert.False(Program.HasSummaryToCollapse(missing));
         Assert.False(Program.HasThumbnail(missing));
         Assert.False(Program.HasDiags(missing));
      }
   }
}
